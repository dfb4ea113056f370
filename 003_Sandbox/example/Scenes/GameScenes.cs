namespace Sandbox003.Example.Scenes;

/// <summary>
/// The registry of the game's scenes: START in the main menu loads the world, and the escape menu's
/// "Retour au menu" loads the main menu again.
/// </summary>
public static class GameScenes
{
	public static SceneFile MainMenu { get; } = new( "scenes/mainmenu.scene" );
	public static SceneFile World { get; } = new( "scenes/world.scene" );

	public static void Register()
	{
		Scene.Register( MainMenu.ResourcePath, MainMenuScene.Build );
		Scene.Register( World.ResourcePath, WorldScene.Build );
		ResourceLibrary.Register( MainMenu.ResourcePath, MainMenu );
		ResourceLibrary.Register( World.ResourcePath, World );
	}

	/// <summary>A new object of the active scene at a local position, below <paramref name="parent"/> when one is given.</summary>
	public static GameObject Object( string name, GameObject parent = null, Vector3 position = default, bool enabled = true )
	{
		var go = new GameObject( enabled, name );
		if ( parent is not null )
			go.SetParent( parent, false );
		go.LocalPosition = position;
		return go;
	}

	/// <summary>A placeholder box model (nothing is drawn) tinted <paramref name="tint"/> on <paramref name="go"/>.</summary>
	public static ModelRenderer Model( GameObject go, Color tint )
	{
		var renderer = go.Components.Create<ModelRenderer>();
		renderer.Model = Sandbox.Model.Load( "models/dev/box.vmdl" );
		renderer.Tint = tint;
		return renderer;
	}

	/// <summary>A box collider of the given size centred on <paramref name="go"/>.</summary>
	public static BoxCollider Collider( GameObject go, Vector3 size, Vector3 center = default, bool trigger = false )
	{
		var collider = go.Components.Create<BoxCollider>();
		collider.Scale = size;
		collider.Center = center;
		collider.IsTrigger = trigger;
		return collider;
	}
}
