using Sandbox003.Example.Scenes;

namespace Sandbox003.Example.Prefabs;

/// <summary>
/// The team train prefab ("prefabs/train/team_train.prefab", which the station terminal clones): a root with the
/// rail follower, the speed lever, the fuel tank and the coupling, and two cars (a locomotive and a wagon), each a
/// moving platform with its deck and gangway socket; the wagon holds the players' spawn points.
/// </summary>
public static class TrainPrefab
{
	public const string Path = "prefabs/train/team_train.prefab";

	/// <summary>Arc distance from the locomotive back to the wagon.</summary>
	public const float WagonArcOffset = 360f;

	public static GameObject Build()
	{
		var root = GameScenes.Object( "TeamTrain", enabled: false );
		root.Tags.Add( "train" );
		root.Components.Create<TeamTrain>();

		var locomotive = Car( "Locomotive", root, GangwaySocketSide.Back, -150f );
		var wagon = Car( "Wagon", root, GangwaySocketSide.Front, 150f );
		for ( var i = 0; i < 2; i++ )
			GameScenes.Object( $"PlayerSpawn_{i}", wagon, new Vector3( i * 60f - 30f, 0f, 24f ) )
				.Components.Create<TrainPlayerSpawnPoint>().SpawnOrder = i;

		var along = root.Components.Create<TrainAlongRail>();
		along.CarsInOrder = [locomotive, wagon];
		along.ArcOffsetFromLead = [0f, WagonArcOffset];

		var lever = root.Components.Create<TrainSpeedControl>();
		lever.LeverPivot = GameScenes.Object( "LeverPivot", locomotive, new Vector3( 100f, 40f, 24f ) );
		var grip = GameScenes.Object( "LeverGrip", lever.LeverPivot, new Vector3( 0f, 0f, 30f ) );
		GameScenes.Collider( grip, new Vector3( 12f, 12f, 40f ) );
		GameScenes.Model( grip, new Color( 0.8f, 0.2f, 0.2f ) );
		lever.CameraFocusPoint = GameScenes.Object( "CameraFocusPoint", locomotive, new Vector3( -120f, 160f, 220f ) );
		lever.CameraFocusPoint.LocalRotation = Rotation.LookAt( lever.LeverPivot.WorldPosition - lever.CameraFocusPoint.WorldPosition );
		lever.PlayerStandAnchor = GameScenes.Object( "PlayerStandAnchor", locomotive, new Vector3( 60f, 40f, 24f ) );

		root.Components.Create<TrainFuelTank>().InitialFuel = 300f;
		root.Components.Create<TrainCouplingManager>();
		return root;
	}

	/// <summary>Makes <paramref name="root"/> the prefab found under <see cref="Path"/>.</summary>
	public static void Register( GameObject root ) => ResourceLibrary.Register( Path, new PrefabFile { ResourcePath = Path, Root = root } );

	/// <summary>A car: a moving platform with a 300 x 140 deck (top 24 units above the rail) and one gangway socket.</summary>
	private static GameObject Car( string name, GameObject root, GangwaySocketSide side, float socketX )
	{
		var car = GameScenes.Object( name, root );
		car.Tags.Add( "train" );
		car.Components.Create<TrainPlatform>();
		GameScenes.Model( car, new Color( 0.45f, 0.3f, 0.2f ) );

		var deck = GameScenes.Object( "Deck", car, new Vector3( 0f, 0f, 20f ) );
		deck.Tags.Add( "train_floor" );
		GameScenes.Collider( deck, new Vector3( 300f, 140f, 8f ) );

		GameScenes.Object( $"Gangway{side}", car, new Vector3( socketX, 0f, 24f ) ).Components.Create<TrainGangwaySocket>().Side = side;
		return car;
	}
}
