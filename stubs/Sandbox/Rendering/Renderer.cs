// Stand-in for the game engine: components that draw something. Nothing is drawn here: they hold their values.
namespace Sandbox;

public abstract class Renderer : Component
{
}

public class ModelRenderer : Renderer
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
