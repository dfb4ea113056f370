// Stand-in for the game engine: a UI panel, a node of a PanelComponent's tree with classes, style and text.
// Event attributes from the render tree (onclick, onmousedown, ...) are kept so the console host can fire them.
// There is no layout engine, only a plain rule that gives each panel a distinct place (Box.Rect, in screen
// pixels) every frame: a screen panel's root covers the screen; a panel whose style sets left, top, width or
// height takes them against its parent's rect (left and top default to 0, width and height to the rest of the
// parent); the other children of a panel share its rect in equal parts, side by side at the root's children,
// stacked one level down, and so on alternately (so a grid's rows are stacked and their cells side by side).
// No stylesheet is read and nothing else (flex, margins, transforms) is taken into account.
namespace Sandbox.UI;

public class Panel : IValid
{
	private readonly List<Panel> children = new();
	private readonly List<string> classes = new();
	private readonly List<string> attributeClasses = new();
	private readonly Dictionary<string, Delegate> events = new( StringComparer.OrdinalIgnoreCase );
	private Panel parent;
	private bool deleted;

	internal static Panel Focused { get; private set; }

	/// <summary>The element it was built from ("div", "label", ...); null for a panel created in code.</summary>
	internal string ElementName { get; set; }

	/// <summary>Made by a render tree build: the next build replaces it.</summary>
	internal bool Built { get; set; }

	/// <summary>The component whose root panel this is.</summary>
	internal PanelComponent Owner { get; set; }

	public Panel Parent
	{
		get => parent;
		set
		{
			if ( parent == value )
				return;
			parent?.children.Remove( this );
			parent = value;
			parent?.children.Add( this );
		}
	}

	public IEnumerable<Panel> Children => children;

	/// <summary>Every panel below this one, depth first.</summary>
	public IEnumerable<Panel> Descendants => children.SelectMany( child => child.Descendants.Prepend( child ) );

	public Styles Style { get; } = new();
	public Box Box { get; } = new();

	/// <summary>The mouse relative to the top-left corner of Box.Rect.</summary>
	public Vector2 MousePosition => Mouse.Position - new Vector2( Box.Rect.Left, Box.Rect.Top );

	public bool AcceptsFocus { get; set; }

	public bool IsValid => !deleted;

	public bool HasClass( string className ) => classes.Contains( className );

	public void AddClass( string className )
	{
		if ( !classes.Contains( className ) )
			classes.Add( className );
	}

	public void RemoveClass( string className ) => classes.Remove( className );

	public void Focus() => Focused = this;

	/// <summary>Text pasted while this panel has focus.</summary>
	public virtual void OnPaste( string text )
	{
	}

	/// <summary>
	/// Fires the event attribute <paramref name="eventName"/> (onclick, onmousedown, ...) here and then on each
	/// parent, until a handler calls StopPropagation; a component's root also passes onmouseup to its OnMouseUp.
	/// False when no handler ran.
	/// </summary>
	public bool Fire( string eventName, PanelEvent e = null )
	{
		e ??= new MousePanelEvent { Button = "mouseleft" };
		var handled = false;
		for ( var panel = this; panel is not null && !e.Stopped; panel = panel.parent )
		{
			if ( panel.events.TryGetValue( eventName, out var handler ) )
			{
				handled = true;
				if ( handler is Action action )
					action();
				else if ( handler is Action<PanelEvent> withEvent )
					withEvent( e );
				else
					handler.DynamicInvoke( e );
			}
			if ( panel.Owner is not null && e is MousePanelEvent mouse && eventName.Equals( "onmouseup", StringComparison.OrdinalIgnoreCase ) )
			{
				handled = true;
				panel.Owner.MouseUp( mouse );
			}
		}
		return handled;
	}

	/// <summary>Shown and not deleted: no Display None here or above.</summary>
	internal bool IsVisible
	{
		get
		{
			for ( var panel = this; panel is not null; panel = panel.parent )
			{
				if ( panel.deleted || panel.Style.Display == DisplayMode.None )
					return false;
			}
			return true;
		}
	}

	/// <summary>Its classes in order, for printing.</summary>
	internal IReadOnlyList<string> Classes => classes;

	/// <summary>Sets the classes of a "class" attribute; the next build's <see cref="ClearAttributes"/> takes them off.</summary>
	internal void SetClassAttribute( string value )
	{
		foreach ( var className in value.Split( (char[])null, StringSplitOptions.RemoveEmptyEntries ) )
		{
			AddClass( className );
			attributeClasses.Add( className );
		}
	}

	internal void SetEvent( string eventName, Delegate handler ) => events[eventName] = handler;

	/// <summary>Has a handler for <paramref name="eventName"/> itself (its parents not counted).</summary>
	internal bool Handles( string eventName ) => events.ContainsKey( eventName );

	/// <summary>Gives this panel <paramref name="rect"/> and its children theirs, by the rule at the top of this file.</summary>
	internal void Layout( Rect rect, bool sideBySide = true )
	{
		Box.Rect = rect;
		var shared = children.Where( child => child.Style is { Left: null, Top: null, Width: null, Height: null } ).ToList();
		foreach ( var child in children )
		{
			var style = child.Style;
			var part = shared.IndexOf( child );
			var x = rect.Left + (style.Left?.Resolve( rect.Width ) ?? 0f);
			var y = rect.Top + (style.Top?.Resolve( rect.Height ) ?? 0f);
			var childRect = part < 0
				? new Rect( x, y, style.Width?.Resolve( rect.Width ) ?? rect.Right - x, style.Height?.Resolve( rect.Height ) ?? rect.Bottom - y )
				: sideBySide
					? new Rect( rect.Left + rect.Width * part / shared.Count, rect.Top, rect.Width / shared.Count, rect.Height )
					: new Rect( rect.Left, rect.Top + rect.Height * part / shared.Count, rect.Width, rect.Height / shared.Count );
			child.Layout( childRect, !sideBySide );
		}
	}

	/// <summary>Removes what the last build's attributes set on a panel that outlives builds (a component's root).</summary>
	internal void ClearAttributes()
	{
		foreach ( var className in attributeClasses )
			classes.Remove( className );
		attributeClasses.Clear();
		events.Clear();
	}

	/// <summary>Takes it and everything below it out of the tree; IsValid is false afterwards.</summary>
	internal void Delete()
	{
		Parent = null;
		MarkDeleted();
	}

	private void MarkDeleted()
	{
		deleted = true;
		if ( Focused == this )
			Focused = null;
		foreach ( var child in children )
			child.MarkDeleted();
	}
}

/// <summary>A panel that shows text.</summary>
public class Label : Panel
{
	public string Text { get; set; }
}

/// <summary>Where a panel is on screen, in pixels: set each frame by <see cref="Panel.Layout"/>.</summary>
public class Box
{
	public Rect Rect { get; set; }
}
