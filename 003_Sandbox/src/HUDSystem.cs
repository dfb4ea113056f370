using System;
using System.Linq;

/// <summary>
/// Spawns the HUD in OnClientInitialize so it exists for both host and clients.
/// This ensures the HUD displays correctly in multiplayer when clients join.
/// Assign prefabs/ui/HUD.prefab in Project Settings > Systems > HUDSystem.
/// </summary>
public sealed class HUDSystem : GameObjectSystem<HUDSystem>, ISceneStartup
{
	[Property] public GameObject HUDPrefab { get; set; }

	public HUDSystem( Scene scene ) : base( scene )
	{
	}

	void ISceneStartup.OnHostPreInitialize( SceneFile scene ) { }
	void ISceneStartup.OnHostInitialize() { }

	void ISceneStartup.OnClientInitialize()
	{
		if ( HUDPrefab == null || !HUDPrefab.IsValid )
		{
			Log.Warning( "[HUDSystem] HUD prefab not assigned. Assign prefabs/ui/HUD.prefab in Project Settings > Systems > HUDSystem." );
			return;
		}

		// Don't spawn if HUD already exists from scene or previous spawn
		var existing = Scene.GetAllObjects( true )
			.FirstOrDefault( go => go.Name.Equals( "HUD", StringComparison.OrdinalIgnoreCase ) );
		if ( existing != null )
			return;

		// Spawn HUD so it appears for host and all clients (client gets replicated)
		var hudClone = HUDPrefab.Clone();
		if ( hudClone == null || !hudClone.IsValid )
		{
			Log.Warning( "[HUDSystem] Failed to clone HUD prefab." );
			return;
		}

		Log.Info( "[HUDSystem] HUD spawned for local client." );
	}
}
