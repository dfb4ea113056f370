// Stand-in for the game engine: textures, materials, models and sound events. Nothing is drawn or played, so
// loading gives a placeholder that holds its path.
namespace Sandbox;

public class Texture : Resource
{
	/// <summary>A plain white texture.</summary>
	public static Texture White { get; } = new() { ResourcePath = "white" };

	public static Texture Load( string path, bool warnOnMissing = true ) => new() { ResourcePath = path };
}

public class Material : Resource
{
	public static Material Load( string path ) => new() { ResourcePath = path };
}

public class Model : Resource
{
	public static Model Load( string path ) => new() { ResourcePath = path };
}

public class SoundEvent : Resource
{
}
