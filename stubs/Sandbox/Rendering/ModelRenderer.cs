// Stand-in for the game engine: draws a model. Nothing is drawn here: it holds its values.
namespace Sandbox;

public class ModelRenderer : Component
{
	public Model Model { get; set; }
	public Material MaterialOverride { get; set; }
	public Color Tint { get; set; } = Color.White;
	public ShadowRenderType RenderType { get; set; }

	public void ClearMaterialOverrides() => MaterialOverride = null;

	public enum ShadowRenderType
	{
		On
	}
}
