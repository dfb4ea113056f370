// Stand-in for the game engine: the scene's UI step, once per frame after OnPreRender.
namespace Sandbox;

public partial class Scene
{
	/// <summary>Each running PanelComponent builds its panel tree again if it needs to.</summary>
	partial void UpdatePanels()
	{
		foreach ( var component in Running().OfType<PanelComponent>() )
		{
			if ( component.on )
				component.UpdateTree();
		}
	}
}
