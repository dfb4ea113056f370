// Stand-in for the game engine: assets (sprites, textures, models, sounds, prefabs...). Engine asset files are
// not read: the games' assets are built in code and, where the games look them up by path, registered in
// ResourceLibrary.
namespace Sandbox;

public abstract class Resource : IValid
{
	/// <summary>The asset's path, e.g. "sounds/music.sound".</summary>
	public string ResourcePath { get; set; }

	/// <summary>The file name of ResourcePath without its extension.</summary>
	public string ResourceName => Path.GetFileNameWithoutExtension( ResourcePath );

	public virtual bool IsValid => true;

	public override string ToString() => ResourcePath ?? GetType().Name;
}

/// <summary>Assets by path: what code registered with Register.</summary>
public static class ResourceLibrary
{
	private static readonly Dictionary<string, object> resources = new( StringComparer.OrdinalIgnoreCase );

	/// <summary>Makes <paramref name="resource"/> (a Resource, SceneFile...) found under <paramref name="path"/>.</summary>
	public static void Register( string path, object resource ) => resources[path] = resource;

	/// <summary>The resource registered under <paramref name="path"/> when it is a T.</summary>
	public static bool TryGet<T>( string path, out T resource )
	{
		if ( path is not null && resources.TryGetValue( path, out var found ) && found is T typed )
		{
			resource = typed;
			return true;
		}
		resource = default;
		return false;
	}
}
