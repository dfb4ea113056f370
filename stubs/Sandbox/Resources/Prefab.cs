// Stand-in for the game engine: prefab assets. Prefab files are not read: a game's prefab is a GameObject built
// in code (a disabled root, so it never wakes), given to its PrefabFile as Root and registered in ResourceLibrary.
namespace Sandbox;

public class PrefabFile : Resource
{
	/// <summary>The prefab's root object, built in code; null when none was given.</summary>
	public GameObject Root { get; set; }
}

public static class SceneUtility
{
	/// <summary>The prefab's content as a scene whose Clone copies the prefab's root; null when the file has no Root.</summary>
	public static Scene GetPrefabScene( PrefabFile prefab ) => prefab?.Root is { } root ? new Scene( root ) : null;
}
