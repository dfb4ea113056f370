// Stand-in for the game engine: a UI panel, a node of a PanelComponent's tree with classes, style and text.
// There is no layout engine: Box.Rect is only what someone set. Event attributes from the render tree
// (onclick, onmousedown, ...) are kept so the console host can fire them.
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

/// <summary>Where a panel is on screen: only what was set, there is no layout.</summary>
public class Box
{
	public Rect Rect { get; set; }
}
