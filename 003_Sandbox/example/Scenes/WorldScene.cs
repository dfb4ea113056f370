using Sandbox003.Example.Prefabs;

namespace Sandbox003.Example.Scenes;

/// <summary>
/// The world: the GameManager with its player prefab, the camera, the HUD, a looping rail with its track and station
/// (whose terminal spawns the team train prefab on start), a few pickups, the NPCs, the lot's vehicles and the yard's
/// interactables. Each part is built in its own file.
/// </summary>
public static partial class WorldScene
{
	public static void Build( Scene scene )
	{
		var rail = BuildRail();
		var station = BuildStation();
		BuildTrack( rail );
		TrainPrefab.Register( TrainPrefab.Build() );
		BuildGameManager( rail, station );
		BuildCamera();
		BuildHud();
		BuildPickups();
		BuildNpcs();
		BuildVehicles();
		BuildInteractables();
		BuildWaterTowerAndDummy();
		BuildItems();
		BuildWeapons();
		BuildTerrain();
		BuildCrafting();
	}

	/// <summary>The root of the game: it creates the lobby on start and spawns the player on the team train.</summary>
	private static void BuildGameManager( TrainRailPath rail, GameObject station )
	{
		var spawn = GameScenes.Object( "SpawnPoint", position: station.WorldPosition + new Vector3( 0f, -300f, 0f ) );
		spawn.Components.Create<SpawnPoint>();

		var go = GameScenes.Object( "GameManager", position: station.WorldPosition );
		var gm = go.Components.Create<GameManager>();
		gm.PlayerPrefab = PlayerPrefab.Build();
		gm.SpawnPoints = [spawn];
		gm.PrimaryTrainRail = rail;
	}

	/// <summary>The main camera, placed above the station at the isometric camera's offset.</summary>
	private static void BuildCamera()
	{
		var go = GameScenes.Object( "Camera", position: new Vector3( -400f, -1400f, 600f ) );
		go.Components.Create<CameraComponent>();
		go.Components.Create<IsometricCamera>();
		go.Components.Create<CameraOcclusion>();
	}
}
