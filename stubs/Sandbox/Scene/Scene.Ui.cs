// Stand-in for the game engine: the scene's UI step, once per frame after OnPreRender: trees are built, then
// a screen panel's tree is laid out over the screen (Panel.Layout); a world panel's keeps a zero rect.
namespace Sandbox;

public partial class Scene
{
	/// <summary>Each running PanelComponent builds its panel tree again if it needs to, and lays it out.</summary>
	partial void UpdatePanels()
	{
		foreach ( var component in Running().OfType<PanelComponent>() )
		{
			if ( !component.on )
				continue;
			component.UpdateTree();
			if ( component.Components.Get<WorldPanel>() is null )
				component.Panel.Layout( new Rect( 0f, 0f, Screen.Width, Screen.Height ) );
		}
	}
}
