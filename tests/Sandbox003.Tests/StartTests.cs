/*
 * Takes the example from its main menu into the world and checks what a fresh start sets up. It
 * covers the empty join list, the networked local player placed on the train with its HUD, and the
 * team train parked at the station. It also covers driving the train with its lever, and how keys
 * are handled after Escape closes the bag. Each test loads a scene through World.Load, sends text
 * commands to the ConsoleHost, and uses Tick to advance frames.
 */
using Sandbox003.Example.Prefabs;
using Sandbox003.Example.Scenes;

namespace Sandbox003.Tests;

public class StartTests
{
	[Fact]
	public void MainMenuJoinListsNoLobbyStartLoadsTheWorldAndLeaveCloses()
	{
		// The same host is kept through both scene changes below, and Finished is read from it
		// after LEAVE.
		var host = World.Load( GameScenes.MainMenu );

		host.Execute( "click JOIN" );
		Assert.NotNull( ConsoleHost.FindPanel( "No servers found" ) );
		Assert.Null( ConsoleHost.FindPanel( "lobby-row" ) );
		host.Execute( "click Back" );

		host.Execute( "click START" );
		// START is expected to leave exactly one GameManager in the active scene.
		Assert.Single( Game.ActiveScene.GetAllComponents<GameManager>() );

		// The menu is reloaded on Game.ActiveScene, and one tick lets it appear before LEAVE is
		// clicked.
		Game.ActiveScene.Load( GameScenes.MainMenu );
		host.Tick( 1 );
		host.Execute( "click LEAVE" );
		Assert.True( host.Finished );
	}

	[Fact]
	public void WorldCreatesTheLobbyAndSpawnsTheRegisteredPlayerOnTheTrainForTheHud()
	{
		World.Load( GameScenes.World );

		Assert.True( Networking.IsActive );
		var player = GameManager.LocalPlayer;
		Assert.NotNull( player );
		Assert.True( player.GameObject.Enabled );
		// The registry lookup by Connection.Local must return the very same object as
		// GameManager.LocalPlayer.
		Assert.Same( player, ScenePlayerRegistry.FindByOwner( Game.ActiveScene, Connection.Local ) );
		var spawns = GameManager.GetOrderedTrainPlayerSpawnPoints( GameManager.Instance.SyncedTrain );
		// The player must stand exactly on the first of the ordered train spawn points.
		Assert.Equal( spawns[0].WorldPosition, player.WorldPosition );
		Assert.NotNull( ConsoleHost.FindPanel( "hud-health" ) );
	}

	[Fact]
	public void TeamTrainIsSpawnedAtTheStationOnStart()
	{
		var host = World.Load( GameScenes.World );
		host.Tick( 1 );

		var train = GameManager.Instance.SyncedTrain;
		Assert.True( train.Enabled );
		Assert.NotNull( train.Components.Get<TeamTrain>() );
		var locomotive = train.Components.Get<TrainAlongRail>().CarsInOrder[0];
		// CarsInOrder[0] is the locomotive, and it must sit within 0.01 of the station.
		Assert.True( (locomotive.WorldPosition - WorldScene.StationPosition).Length < 0.01f );
		var parking = Game.ActiveScene.GetAllComponents<TrainStationParkingZone>().Single();
		Assert.True( parking.ContainsTrainRoot( train ) );
	}

	[Fact]
	public void TrainFollowsItsRailAtTheLeversSpeedCarryingThePlayer()
	{
		var host = World.Load( GameScenes.World );
		var train = GameManager.Instance.SyncedTrain;
		var along = train.Components.Get<TrainAlongRail>();
		var lever = train.Components.Get<TrainSpeedControl>();
		var player = GameManager.LocalPlayer;

		// Before any input, the lever rests at its minimum angle.
		Assert.Equal( lever.MinLeverAngle, lever.LeverPivot.LocalRotation.Angles().pitch, 0.1f );

		// Click on the lever's grip and drag the mouse up, as the lever's focus mode reads it.
		var camera = Game.ActiveScene.GetAllComponents<CameraComponent>().Single();
		// The grip is the pivot's first child, and its normalized screen point is scaled to
		// pixels.
		var grip = camera.PointToScreenNormal( lever.LeverPivot.Children[0].WorldPosition );
		int x = (int)(grip.x * Screen.Width), y = (int)(grip.y * Screen.Height);
		host.Execute( $"mouse {x} {y}" );
		host.Tick( 1 );
		host.Execute( "hold Attack1" );
		// OnFocusUpdate is called right after the press and again after the 250-pixel drag so the
		// lever reads both; the assertion expects that drag to leave the lever at 0.55.
		lever.OnFocusUpdate( player.GameObject );
		host.Execute( $"mouse {x} {y - 250}" );
		lever.OnFocusUpdate( player.GameObject );
		host.Execute( "release Attack1" );
		Assert.Equal( 0.55f, lever.LeverPosition, 0.001f );
		Assert.Equal( lever.CurrentSpeed, along.Speed );

		var start = along.DistanceAlong;
		var wagon = along.CarsInOrder[1];
		var wagonStart = wagon.WorldPosition;
		var playerStart = player.WorldPosition;
		host.Tick( 120 );

		// The assertion treats 120 ticks as two seconds, so the distance should grow by 2 ×
		// CurrentSpeed, within 0.5.
		Assert.Equal( start + 2f * lever.CurrentSpeed, along.DistanceAlong, 0.5f );
		var path = GameManager.Instance.PrimaryTrainRail;
		Assert.True( (along.CarsInOrder[0].WorldPosition - path.Evaluate( along.DistanceAlong )).Length < 0.01f );
		// The wagon trails the locomotive by WagonArcOffset along the rail.
		Assert.True( (wagon.WorldPosition - path.Evaluate( along.DistanceAlong - TrainPrefab.WagonArcOffset )).Length < 0.01f );
		// The player must have moved by the same displacement as the wagon, within 0.01, so it
		// rides along with it.
		Assert.True( (player.WorldPosition - playerStart - (wagon.WorldPosition - wagonStart)).Length < 0.01f );
	}

	[Fact]
	public void EscapeClosingTheBagDoesNotSwallowTheNextMenuKey()
	{
		var host = World.Load( GameScenes.World );
		host.Execute( "press Inventory" );
		Assert.True( HUDHelper.IsInventoryVisible );
		host.Execute( "escape" );
		Assert.False( HUDHelper.IsInventoryVisible );

		// After five frames, the first p opens the escape menu and the next p, one frame later,
		// closes it, so Escape closing the bag must not have used up that key.
		host.Execute( "tick 5" );
		host.Execute( "key p" );
		Assert.True( HUDHelper.IsEscapeMenuOpen );
		host.Execute( "tick 1" );
		host.Execute( "key p" );
		Assert.False( HUDHelper.IsEscapeMenuOpen );
	}
}
