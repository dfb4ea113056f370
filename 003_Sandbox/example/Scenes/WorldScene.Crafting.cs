using Sandbox.UI;
using Sandbox003.Example.Prefabs;

namespace Sandbox003.Example.Scenes;

public static partial class WorldScene
{
	/// <summary>The workshop inside the rail loop, west of the range.</summary>
	public static readonly Vector3 WorkshopPosition = new( -1000f, 650f, 0f );

	/// <summary>
	/// Crafting: the build menu on the HUD and a build grid on the team train's flatcar (the deck's top is 24 units up), a plank
	/// at the station, and in the workshop a workbench with fibres beside it, a campfire, a metal furnace with metal pieces and a sawmill (the yard's log or the oak's go in).
	/// </summary>
	private static void BuildCrafting()
	{
		Game.ActiveScene.GetAllObjects( true ).First( go => go.Name == "HUD" ).Components.Create<HUDBuildMenu>();
		ResourceLibrary.TryGet<PrefabFile>( TrainPrefab.Path, out var train );
		train.Root.Children.First( go => go.Name == "Flatcar" ).Components.Create<WagonBuildGrid>().BuildFloorTopLocalZ = 24f;

		Block( "Workbench", new Vector3( 0f, 0f, 0f ), new Color( 0.38f, 0.45f, 0.58f ) ).Components.Create<WorkbenchBuildable>();
		Block( "Campfire", new Vector3( 300f, 0f, 0f ), new Color( 0.72f, 0.38f, 0.18f ) ).Components.Create<CampfireBuildable>();
		Block( "MetalFurnace", new Vector3( 600f, 0f, 0f ), new Color( 0.48f, 0.44f, 0.42f ) ).Components.Create<MetalFurnaceBuildable>();
		CraftingPrefabs.Register().Clone( WorkshopPosition + new Vector3( -300f, 0f, 6.25f ), Rotation.Identity );
		// A plank on the station platform: with its sticks and stones, what a wooden chest's site on the flatcar needs.
		ResourceLibrary.TryGet<PrefabFile>( CraftingPrefabs.PlankPath, out var plank );
		plank.Root.Clone( StationPosition + new Vector3( 0f, -300f, 0f ), Rotation.Identity );

		Pickup( "fiber", 3, WorkshopPosition + new Vector3( 0f, -150f, 0f ) );
		Pickup( "metal_piece", 3, WorkshopPosition + new Vector3( 600f, -150f, 0f ) );
	}

	/// <summary>
	/// A 50-unit block of the workshop with its collider, standing on the ground <paramref name="offset"/> from the workshop: its
	/// object is at ground level, where the buildables put their deposit volumes (pickups dropped from the bag fall into them).
	/// </summary>
	private static GameObject Block( string name, Vector3 offset, Color tint )
	{
		var go = GameScenes.Object( name, position: WorkshopPosition + offset );
		GameScenes.Collider( go, new Vector3( 50f, 50f, 50f ), new Vector3( 0f, 0f, 25f ) );
		GameScenes.Model( go, tint );
		return go;
	}
}
