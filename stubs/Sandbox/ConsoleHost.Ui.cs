// Stand-in for the game engine: the console host's UI commands. `click TEXT` moves the mouse to the centre of
// the first visible panel (of an enabled PanelComponent) whose class or text holds TEXT and fires onmousedown,
// onmouseup and onclick on it, `click` alone on the panel under the mouse, then runs a frame. `down [TEXT]`
// presses the same way (onmousedown) and runs a frame; `mouse X Y` and `tick` then move it while it is held;
// `up` runs a frame (the game sees the last move), fires onmouseup on the panel under the mouse in the component
// that was pressed, or on that component's root (a release over the world or another component), and runs a
// frame. The panel under the mouse is the last visible panel, in draw order, whose rect (Panel.Layout) holds the
// mouse and that handles a mouse event. `ui` prints the panel tree of every enabled PanelComponent, with rects.
using Sandbox.UI;

namespace Sandbox;

public partial class ConsoleHost
{
	partial void ExecuteUiCommand( string verb, string argument, ref bool handled )
	{
		switch ( verb )
		{
			case "click":
				handled = true;
				var panel = Target( argument );
				if ( panel is null )
					Console.WriteLine( $"no panel holds '{argument}'" );
				else
				{
					panel.Fire( "onmousedown" );
					panel.Fire( "onmouseup" );
					panel.Fire( "onclick" );
				}
				Tick( 1 );
				break;
			case "down":
				handled = true;
				pressed = Target( argument );
				if ( pressed is null )
					Console.WriteLine( $"no panel holds '{argument}'" );
				else
				{
					pressed.Fire( "onmousedown" );
					pressed = Root( pressed );
				}
				Tick( 1 );
				break;
			case "up":
				handled = true;
				Tick( 1 );
				if ( pressed?.Owner is { } owner )
					(PanelUnderMouse( new[] { owner } ) ?? pressed).Fire( "onmouseup" );
				pressed = null;
				Tick( 1 );
				break;
			case "ui":
				handled = true;
				foreach ( var component in EnabledPanelComponents() )
				{
					Console.WriteLine( $"{component.GameObject.Name}: {component.GetType().Name}" );
					PrintPanel( component.Panel, 1 );
				}
				break;
		}
	}

	/// <summary>The root panel of the component that got the last `down`, until `up`.</summary>
	private Panel pressed;

	/// <summary>The panel under the mouse for no <paramref name="text"/>; else the first that holds it, with the mouse moved to its centre.</summary>
	private static Panel Target( string text )
	{
		if ( text == "" )
			return PanelUnderMouse( EnabledPanelComponents() );
		var panel = FindPanel( text );
		if ( panel is not null )
			Mouse.Position = new Vector2( panel.Box.Rect.Left + panel.Box.Rect.Width / 2f, panel.Box.Rect.Top + panel.Box.Rect.Height / 2f );
		return panel;
	}

	private static Panel Root( Panel panel ) => panel.Parent is null ? panel : Root( panel.Parent );

	private static Panel PanelUnderMouse( IEnumerable<PanelComponent> components ) =>
		components
			.SelectMany( component => component.Panel.Descendants.Prepend( component.Panel ) )
			.LastOrDefault( panel => panel.IsVisible
				&& new[] { "onclick", "onmousedown", "onmouseup" }.Any( panel.Handles )
				&& Mouse.Position.x >= panel.Box.Rect.Left && Mouse.Position.x < panel.Box.Rect.Right
				&& Mouse.Position.y >= panel.Box.Rect.Top && Mouse.Position.y < panel.Box.Rect.Bottom );

	/// <summary>
	/// The first visible panel, depth first through the enabled PanelComponents in scene order, that has a class
	/// holding <paramref name="text"/> or is a Label whose text holds it (case is ignored); null if none.
	/// </summary>
	public static Panel FindPanel( string text ) =>
		EnabledPanelComponents()
			.SelectMany( component => component.Panel.Descendants.Prepend( component.Panel ) )
			.FirstOrDefault( panel => panel.IsVisible && Holds( panel, text ) );

	private static bool Holds( Panel panel, string text ) =>
		panel.Classes.Any( className => className.Contains( text, StringComparison.OrdinalIgnoreCase ) )
		|| (panel is Label label && label.Text?.Contains( text, StringComparison.OrdinalIgnoreCase ) == true);

	private static IEnumerable<PanelComponent> EnabledPanelComponents() =>
		Game.ActiveScene.GetAllComponents<PanelComponent>().Where( component => component.on );

	/// <summary>One line per panel: element (or type) name, .classes, "text", its width, its place on screen, and (hidden) for display: none.</summary>
	private static void PrintPanel( Panel panel, int depth )
	{
		var line = new string( ' ', depth * 2 ) + (panel.ElementName ?? panel.GetType().Name.ToLowerInvariant());
		line += string.Concat( panel.Classes.Select( className => "." + className ) );
		if ( panel is Label { Text: not null } label )
			line += $" \"{label.Text.Replace( "\n", "\\n" )}\"";
		if ( panel.Style.Width is { } width )
			line += $" width: {width}";
		if ( panel.Box.Rect is { Width: > 0f, Height: > 0f } rect )
			line += FormattableString.Invariant( $" @ {rect.Left:0},{rect.Top:0} {rect.Width:0}x{rect.Height:0}" );
		if ( panel.Style.Display == DisplayMode.None )
			line += " (hidden)";
		Console.WriteLine( line );
		foreach ( var child in panel.Children )
			PrintPanel( child, depth + 1 );
	}
}
