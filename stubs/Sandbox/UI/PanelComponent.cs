// Stand-in for the game engine: a component that shows a tree of panels. Each frame (Scene.UpdatePanels) the
// tree is built again from BuildRenderTree when BuildHash changed, StateHasChanged was called, or it was never
// built. The root panel stays; the panels of the last build are replaced, the ones added in code stay.
using Microsoft.AspNetCore.Components.Rendering;
using Sandbox.UI;

namespace Sandbox;

public abstract class PanelComponent : Component
{
	private Panel panel;
	private bool built;
	private bool changed;
	private int lastHash;

	/// <summary>The root panel, the "root" element of the render tree.</summary>
	public Panel Panel => panel ??= new Panel { ElementName = "root", Owner = this };

	protected virtual void BuildRenderTree( RenderTreeBuilder builder )
	{
	}

	/// <summary>The tree is built again when this value changes.</summary>
	protected virtual int BuildHash() => 0;

	protected virtual string GetRenderTreeChecksum() => "";

	protected virtual void OnTreeFirstBuilt()
	{
	}

	protected virtual void OnTreeBuilt()
	{
	}

	/// <summary>A mouse button went up over one of its panels.</summary>
	protected virtual void OnMouseUp( MousePanelEvent e )
	{
	}

	/// <summary>Builds the tree again on the next frame.</summary>
	public void StateHasChanged() => changed = true;

	internal void MouseUp( MousePanelEvent e ) => OnMouseUp( e );

	internal void UpdateTree()
	{
		var hash = BuildHash();
		if ( built && !changed && hash == lastHash )
			return;
		changed = false;
		lastHash = hash;

		foreach ( var child in Panel.Children.Where( child => child.Built ).ToList() )
			child.Delete();
		Panel.ClearAttributes();
		var builder = new RenderTreeBuilder( Panel );
		BuildRenderTree( builder );
		builder.Finish();

		if ( !built )
		{
			built = true;
			OnTreeFirstBuilt();
		}
		OnTreeBuilt();
	}
}
