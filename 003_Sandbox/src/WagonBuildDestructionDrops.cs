/*
 * On the host or offline, turns a build-grid occupant that is about to be destroyed into scattered
 * pickups. A construction site gives back only its contributed resources. A finished building
 * first empties any chest, workbench, campfire, furnace or sawmill parts, then gives back its
 * recipe materials for the type its components show. One scatter counter is passed by ref through
 * the spawn calls, so pickups take successive slots around the origin. Planks and logs spawn as
 * one physical prefab per unit; other resources become one inventory pickup holding the whole
 * count.
 */
using System;
using Sandbox;

/// <summary>
/// Host : spawns de pickups avant destruction d'un occupant de <see cref="WagonBuildGrid"/>.
/// Contenu interne puis matériaux (contributions chantier ou recette bâtiment fini).
/// </summary>
public static class WagonBuildDestructionDrops
{
	private const string PlankCarryPrefabPath = "prefabs/world/plank_carry.prefab";
	private const string LogCarryPrefabPath = "prefabs/world/log.prefab";

	public static void HostSpawnEverythingBeforeDestroy( Scene scene, GameObject root )
	{
		// Clients and invalid roots do nothing, so pickups are only created where the host owns
		// the spawn.
		if ( !GameNetworkAuthority.IsOfflineOrHost || scene == null || root == null || !root.IsValid )
			return;

		var origin = root.WorldPosition;
		int scatter = 0;

		var site = root.Components.Get<WagonConstructionSite>();
		if ( site != null && site.IsValid )
		{
			SpawnConstructionContributions( scene, origin, ref scatter, site );
			// Returning here keeps an unfinished site from also spawning the full recipe below.
			return;
		}

		var chest = root.Components.Get<WagonChestBuildable>();
		if ( chest != null && chest.IsValid )
			chest.HostDrainAllSlotsAsPickups( origin, ref scatter );

		var wb = root.Components.Get<WorkbenchBuildable>();
		if ( wb != null && wb.IsValid )
			wb.HostDrainAllSlotsAsPickups( origin, ref scatter );

		var camp = root.Components.Get<CampfireBuildable>();
		if ( camp != null && camp.IsValid )
			camp.HostForceDumpContentsForDestruction( origin, ref scatter );

		var furn = root.Components.Get<MetalFurnaceBuildable>();
		if ( furn != null && furn.IsValid )
			furn.HostForceDumpContentsForDestruction( origin, ref scatter );

		var sawmill = root.Components.Get<SawmillBuildable>();
		// The sawmill call takes no scatter counter, so it does not advance the shared slots.
		if ( sawmill != null && sawmill.IsValid )
			sawmill.HostEjectBoundInputForDestruction( origin );

		// The type is read from components after the drains, and it picks which recipe is
		// refunded.
		var bt = ResolveFinishedBuildableType( root );
		SpawnRecipeMaterials( scene, origin, ref scatter, bt );
	}

	public static BuildableType ResolveFinishedBuildableType( GameObject root )
	{
		// Components are checked in a fixed order and the first match wins, so a root with both a
		// sawmill and a chest counts as Sawmill; an invalid root, or one with none of them, yields
		// Cube.
		if ( root == null || !root.IsValid )
			return BuildableType.Cube;

		var sawmill = root.Components.Get<SawmillBuildable>();
		if ( sawmill != null && sawmill.IsValid )
			return BuildableType.Sawmill;

		var chest = root.Components.Get<WagonChestBuildable>();
		if ( chest != null && chest.IsValid )
			return BuildableType.WoodenChest;

		var wb = root.Components.Get<WorkbenchBuildable>();
		if ( wb != null && wb.IsValid )
			return BuildableType.Workbench;

		var camp = root.Components.Get<CampfireBuildable>();
		if ( camp != null && camp.IsValid )
			return BuildableType.Campfire;

		var furn = root.Components.Get<MetalFurnaceBuildable>();
		if ( furn != null && furn.IsValid )
			return BuildableType.MetalFurnace;

		return BuildableType.Cube;
	}

	private static void SpawnConstructionContributions( Scene scene, Vector3 origin, ref int scatter, WagonConstructionSite site )
	{
		TrySpawnResource( scene, origin, ref scatter, "plank", site.ContributedPlank );
		TrySpawnResource( scene, origin, ref scatter, "stick", site.ContributedStick );
		TrySpawnResource( scene, origin, ref scatter, "pierre", site.ContributedPierre );
		TrySpawnResource( scene, origin, ref scatter, "fiber", site.ContributedFiber );
		TrySpawnResource( scene, origin, ref scatter, "thread", site.ContributedThread );
		TrySpawnResource( scene, origin, ref scatter, "metal_piece", site.ContributedMetalPiece );
	}

	/// <summary>Porté : préfabriqué physique ; autres base : <see cref="InventoryItem"/> + <see cref="WorldPickupSpawner.SpawnAt"/>.</summary>
	private static void TrySpawnResource( Scene scene, Vector3 origin, ref int scatter, string resourceId, int count )
	{
		if ( count <= 0 )
			return;
		// A null id is treated as empty, and an id that normalizes to empty spawns nothing.
		var norm = GameItemCatalog.NormalizeResourceId( (resourceId ?? "").Trim() );
		if ( string.IsNullOrEmpty( norm ) )
			return;
		if ( TryGetCarryablePrefabFor( norm, out var carryPath ) )
		{
			// Each unit is its own object, so a count of 3 planks spawns three prefabs and moves
			// scatter by three.
			for ( var i = 0; i < count; i++ )
				SpawnCarryablePrefabScatter( scene, origin, ref scatter, carryPath );
			return;
		}
		// If the catalog gives no item for this id, nothing is spawned and scatter is not
		// advanced.
		var it = InventoryItem.FromResource( norm, count );
		if ( it == null )
			return;
		SpawnInventoryItemScatter( scene, origin, ref scatter, it );
	}

	private static bool TryGetCarryablePrefabFor( string normalizedResourceId, out string prefabPath )
	{
		switch ( normalizedResourceId )
		{
			case "plank":
				prefabPath = PlankCarryPrefabPath;
				return true;
			case "log":
				prefabPath = LogCarryPrefabPath;
				return true;
			default:
				prefabPath = null;
				return false;
		}
	}

	private static void SpawnCarryablePrefabScatter( Scene scene, Vector3 origin, ref int scatterIndex, string prefabPath )
	{
		if ( scene == null || !GameNetworkAuthority.IsOfflineOrHost || string.IsNullOrEmpty( prefabPath ) )
			return;
		// Slot index sets the offset: the angle steps 1.913 rad, the radius cycles over 4 values
		// and the height over 6. Index 0 gives (22, 0, 10); index 5 gives angle 9.565, radius 31,
		// height 35, about (-30.7, -4.3, 35).
		var angle = scatterIndex * 1.913f;
		var radius = 22f + (scatterIndex % 4) * 9f;
		var off = new Vector3( MathF.Cos( angle ) * radius, MathF.Sin( angle ) * radius, 10f + (scatterIndex % 6) * 5f );
		var pos = origin + off;
		var rot = Rotation.FromYaw( Random.Shared.NextSingle() * 360f );
		var go = WorldPickupSpawner.SpawnCarryablePrefabAt( scene, pos, rot, prefabPath );
		if ( go != null && go.IsValid )
		{
			var rb = go.Components.Get<Rigidbody>();
			if ( rb != null && rb.IsValid() )
			{
				// Horizontal speed falls in [-28, 28) and upward speed in [24, 42), so each piece
				// pops up and outward.
				rb.Velocity = new Vector3(
					(Random.Shared.NextSingle() * 2f - 1f) * 28f,
					(Random.Shared.NextSingle() * 2f - 1f) * 28f,
					Random.Shared.NextSingle() * 18f + 24f );
				rb.AngularVelocity = new Vector3(
					(Random.Shared.NextSingle() * 2f - 1f) * 1.4f,
					(Random.Shared.NextSingle() * 2f - 1f) * 1.4f,
					(Random.Shared.NextSingle() * 2f - 1f) * 1f );
			}
		}
		// The slot is used up even when the spawn fails, so later pickups keep their own offsets.
		scatterIndex++;
	}

	private static void SpawnRecipeMaterials( Scene scene, Vector3 origin, ref int scatter, BuildableType bt )
	{
		var mats = BuildableRecipes.GetMaterials( bt );
		// Each material is refunded in full through TrySpawnResource, so planks again become
		// physical prefabs.
		foreach ( var m in mats )
			TrySpawnResource( scene, origin, ref scatter, m.ResourceId, m.Count );
	}

	/// <summary>Un pickup (taille selon la ressource) avec dispersion autour de l'origine.</summary>
	public static void SpawnInventoryItemScatter( Scene scene, Vector3 origin, ref int scatterIndex, InventoryItem item )
	{
		if ( item == null || !GameNetworkAuthority.IsOfflineOrHost || scene == null )
			return;
		// Same offset and launch rules as the carryable path, but the velocities go to the spawner
		// instead of being set on a Rigidbody afterwards.
		var angle = scatterIndex * 1.913f;
		var radius = 22f + (scatterIndex % 4) * 9f;
		var off = new Vector3( MathF.Cos( angle ) * radius, MathF.Sin( angle ) * radius, 10f + (scatterIndex % 6) * 5f );
		var pos = origin + off;
		var rot = Rotation.FromYaw( Random.Shared.NextSingle() * 360f );
		var vel = new Vector3(
			(Random.Shared.NextSingle() * 2f - 1f) * 28f,
			(Random.Shared.NextSingle() * 2f - 1f) * 28f,
			Random.Shared.NextSingle() * 18f + 24f );
		var ang = new Vector3(
			(Random.Shared.NextSingle() * 2f - 1f) * 1.4f,
			(Random.Shared.NextSingle() * 2f - 1f) * 1.4f,
			(Random.Shared.NextSingle() * 2f - 1f) * 1f );
		WorldPickupSpawner.SpawnAt( scene, pos, rot, item, vel, ang );
		scatterIndex++;
	}
}
