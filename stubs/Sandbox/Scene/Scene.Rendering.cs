// Stand-in for the game engine: the scene's camera and render world.
namespace Sandbox;

public partial class Scene
{
	/// <summary>The render world scene objects are drawn in (nothing is drawn).</summary>
	public SceneWorld SceneWorld { get; } = new();

	/// <summary>The enabled main camera, else the first enabled camera; null without one.</summary>
	public CameraComponent Camera
	{
		get
		{
			var cameras = GetAllComponents<CameraComponent>().Where( c => c.IsValid && c.Enabled ).ToList();
			return cameras.FirstOrDefault( c => c.IsMainCamera ) ?? cameras.FirstOrDefault();
		}
	}
}
