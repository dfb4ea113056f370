// Stand-in for the game engine: the console host's UI commands. `click TEXT` fires onmousedown, onmouseup and
// onclick on the first visible panel (of an enabled PanelComponent) whose class or text holds TEXT, then runs
// a frame; `ui` prints the panel tree of every enabled PanelComponent.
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
				var panel = FindPanel( argument );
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

	/// <summary>One line per panel: element (or type) name, .classes, "text", its width, and (hidden) for display: none.</summary>
	private static void PrintPanel( Panel panel, int depth )
	{
		var line = new string( ' ', depth * 2 ) + (panel.ElementName ?? panel.GetType().Name.ToLowerInvariant());
		line += string.Concat( panel.Classes.Select( className => "." + className ) );
		if ( panel is Label { Text: not null } label )
			line += $" \"{label.Text.Replace( "\n", "\\n" )}\"";
		if ( panel.Style.Width is { } width )
			line += $" width: {width}";
		if ( panel.Style.Display == DisplayMode.None )
			line += " (hidden)";
		Console.WriteLine( line );
		foreach ( var child in panel.Children )
			PrintPanel( child, depth + 1 );
	}
}
