// Stand-in for the game engine: draws a model. Nothing is drawn here: it holds its values.
namespace Sandbox;

public class ModelRenderer : Component
{
	[Property] public Model Model { get; set; }
	[Property] public Material MaterialOverride { get; set; }
	[Property] public Color Tint { get; set; } = Color.White;
	[Property] public ShadowRenderType RenderType { get; set; }

	public void ClearMaterialOverrides() => MaterialOverride = null;

	public enum ShadowRenderType
	{
		On
	}
}
