using Sandbox003.Example.Scenes;

namespace Sandbox003.Example.Prefabs;

/// <summary>
/// The sawmill's prefab ("prefabs/buildables/sawmill.prefab", which the wagon's build grid clones; without it a sawmill
/// cannot be placed) and the carried plank's ("prefabs/world/plank_carry.prefab", what a sawmill gives and a destroyed
/// building drops for its planks).
/// </summary>
public static class CraftingPrefabs
{
	public const string SawmillPath = "prefabs/buildables/sawmill.prefab";
	public const string PlankPath = "prefabs/world/plank_carry.prefab";

	/// <summary>Registers both prefabs and returns the sawmill's root.</summary>
	public static GameObject Register()
	{
		var sawmill = GameScenes.Object( "Sawmill", enabled: false );
		sawmill.Components.Create<SawmillBuildable>();
		GameScenes.Collider( sawmill, new Vector3( 50f, 25f, 12.5f ) );
		GameScenes.Model( sawmill, new Color( 0.5f, 0.35f, 0.2f ) );
		ResourceLibrary.Register( SawmillPath, new PrefabFile { ResourcePath = SawmillPath, Root = sawmill } );

		var plank = GameScenes.Object( "Plank", enabled: false );
		plank.Components.Create<CarryableProp>().ResourceKind = "plank";
		plank.Components.Create<Rigidbody>();
		GameScenes.Collider( plank, new Vector3( 50f, 12f, 4f ), new Vector3( 0f, 0f, 2f ) );
		GameScenes.Model( plank, new Color( 0.8f, 0.65f, 0.4f ) );
		ResourceLibrary.Register( PlankPath, new PrefabFile { ResourcePath = PlankPath, Root = plank } );
		return sawmill;
	}
}
