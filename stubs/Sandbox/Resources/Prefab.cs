// Stand-in for the game engine: prefab assets. Prefab files are not read (the games' prefabs are GameObjects
// built in code), so a PrefabFile has no scene to give.
namespace Sandbox;

public class PrefabFile : Resource
{
}

public static class SceneUtility
{
	/// <summary>The scene a prefab file holds: null, as prefab files are not read.</summary>
	public static Scene GetPrefabScene( PrefabFile prefab ) => null;
}
