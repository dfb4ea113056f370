using Sandbox003.Example.Scenes;

namespace Sandbox003.Example.Prefabs;

/// <summary>
/// The team train prefab ("prefabs/train/team_train.prefab", which the station terminal clones): a root with the
/// rail follower, the speed lever, the fuel tank and the coupling, and three cars (a locomotive, a wagon and a flatcar),
/// each a moving platform with its deck; the locomotive and the wagon face each other with gangway sockets, the flatcar
/// has none (its gangway joins the decks' edges). The wagon holds the players' spawn points, the locomotive the hold
/// where sticks are dropped as fuel and the hold's fuel display.
/// </summary>
public static class TrainPrefab
{
	public const string Path = "prefabs/train/team_train.prefab";

	/// <summary>Arc distance from the locomotive back to the wagon.</summary>
	public const float WagonArcOffset = 360f;

	/// <summary>Arc distance from the locomotive back to the flatcar.</summary>
	public const float FlatcarArcOffset = 720f;

	public static GameObject Build()
	{
		var root = GameScenes.Object( "TeamTrain", enabled: false );
		root.Tags.Add( "train" );
		root.Components.Create<TeamTrain>();

		var locomotive = Car( "Locomotive", root, GangwaySocketSide.Back, -150f );
		var wagon = Car( "Wagon", root, GangwaySocketSide.Front, 150f );
		var flatcar = Car( "Flatcar", root, null, 0f );
		for ( var i = 0; i < 2; i++ )
			GameScenes.Object( $"PlayerSpawn_{i}", wagon, new Vector3( i * 60f - 30f, 0f, 24f ) )
				.Components.Create<TrainPlayerSpawnPoint>().SpawnOrder = i;

		var along = root.Components.Create<TrainAlongRail>();
		along.CarsInOrder = [locomotive, wagon, flatcar];
		along.ArcOffsetFromLead = [0f, WagonArcOffset, FlatcarArcOffset];

		var lever = root.Components.Create<TrainSpeedControl>();
		lever.LeverPivot = GameScenes.Object( "LeverPivot", locomotive, new Vector3( 100f, 40f, 24f ) );
		var grip = GameScenes.Object( "LeverGrip", lever.LeverPivot, new Vector3( 0f, 0f, 30f ) );
		GameScenes.Collider( grip, new Vector3( 12f, 12f, 40f ) );
		GameScenes.Model( grip, new Color( 0.8f, 0.2f, 0.2f ) );
		lever.CameraFocusPoint = GameScenes.Object( "CameraFocusPoint", locomotive, new Vector3( -120f, 160f, 220f ) );
		lever.CameraFocusPoint.LocalRotation = Rotation.LookAt( lever.LeverPivot.WorldPosition - lever.CameraFocusPoint.WorldPosition );
		lever.PlayerStandAnchor = GameScenes.Object( "PlayerStandAnchor", locomotive, new Vector3( 60f, 40f, 24f ) );

		root.Components.Create<TrainFuelTank>().InitialFuel = 300f;
		var hold = GameScenes.Object( "Hold_area", locomotive, new Vector3( 120f, -30f, 44f ) );
		hold.Components.Create<TrainNoseFuelDropZone>();
		GameScenes.Collider( hold, new Vector3( 40f, 60f, 40f ) );
		GameScenes.Model( hold, new Color( 0.3f, 0.25f, 0.2f ) );
		var display = GameScenes.Object( "Hold_display", locomotive, new Vector3( 120f, -30f, 110f ) );
		display.Components.Create<WorldPanel>();
		display.Components.Create<TrainHoldFuelDisplay>();
		root.Components.Create<TrainCouplingManager>();
		return root;
	}

	/// <summary>Makes <paramref name="root"/> the prefab found under <see cref="Path"/>.</summary>
	public static void Register( GameObject root ) => ResourceLibrary.Register( Path, new PrefabFile { ResourcePath = Path, Root = root } );

	/// <summary>
	/// A car: a moving platform whose own collider is its 300 x 140 deck (top 24 units above the rail), as a build grid's
	/// floor is, and a gangway socket on <paramref name="side"/> if any.
	/// </summary>
	private static GameObject Car( string name, GameObject root, GangwaySocketSide? side, float socketX )
	{
		var car = GameScenes.Object( name, root );
		car.Tags.Add( "train" );
		car.Components.Create<TrainPlatform>();
		GameScenes.Model( car, new Color( 0.45f, 0.3f, 0.2f ) );

		car.Tags.Add( "train_floor" );
		GameScenes.Collider( car, new Vector3( 300f, 140f, 8f ), new Vector3( 0f, 0f, 20f ) );

		if ( side is { } s )
			GameScenes.Object( $"Gangway{s}", car, new Vector3( socketX, 0f, 24f ) ).Components.Create<TrainGangwaySocket>().Side = s;
		return car;
	}
}
