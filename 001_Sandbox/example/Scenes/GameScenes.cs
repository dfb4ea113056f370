namespace Sandbox001.Example.Scenes;

/// <summary>
/// The registry of the game's scenes: Play loads the intro, the intro's finish loads the game, and the
/// game's win or loss loads the menu again.
/// </summary>
public static class GameScenes
{
	public static SceneFile Menu { get; } = new( "menu" );
	public static SceneFile Intro { get; } = new( "intro" );
	public static SceneFile Game { get; } = new( "game" );

	public static void Register()
	{
		Scene.Register( Menu.ResourcePath, MenuScene.Build );
		Scene.Register( Intro.ResourcePath, IntroScene.Build );
		Scene.Register( Game.ResourcePath, GameScene.Build );
	}

	/// <summary>A new object of the active scene, below <paramref name="parent"/> when one is given.</summary>
	public static GameObject Object( string name, GameObject parent = null, bool enabled = true )
	{
		var go = new GameObject( enabled, name );
		if ( parent is not null )
			go.Parent = parent;
		return go;
	}

	/// <summary>A blank placeholder sprite: one animation of one white frame.</summary>
	public static Sprite Sprite( string name ) => new()
	{
		ResourcePath = $"sprites/{name}.sprite",
		Animations = { new Sprite.Animation { Name = name, FrameRate = 10f, Frames = { new Sprite.Frame { Texture = Texture.White } } } },
	};

	/// <summary>A placeholder sound (nothing is heard).</summary>
	public static SoundEvent Sound( string name ) => new() { ResourcePath = $"sounds/{name}.sound" };
}
