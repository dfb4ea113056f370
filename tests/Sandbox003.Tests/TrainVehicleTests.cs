/*
 * Checks the world's train and vehicles from the player's side. The lever sets the train speed
 * shown on the gauge, fuel drains with speed until the train stops, and sticks dropped on the hold
 * refuel it. Gangways join consecutive cars and follow them, and the station terminal opens only
 * while the train is parked or gone and can spawn a new one. The track strips and the terrain's
 * gravel lie along the rail, and the van answers the driver's keys while the bot truck drives by
 * itself. MouseAt and Text turn world points into mouse commands and panels into their label text.
 */
using Sandbox003.Example.Prefabs;
using Sandbox003.Example.Scenes;
using Sandbox.UI;

using static Sandbox003.Tests.World;

namespace Sandbox003.Tests;

public class TrainVehicleTests
{
	/// <summary>Puts the mouse where the main camera sees <paramref name="world"/>.</summary>
	private static void MouseAt( ConsoleHost host, Vector3 world )
	{
		// The single camera's normalized screen point is scaled to whole pixels and formatted with
		// the invariant culture.
		var p = Game.ActiveScene.GetAllComponents<CameraComponent>().Single().PointToScreenNormal( world );
		host.Execute( FormattableString.Invariant( $"mouse {(int)(p.x * Screen.Width)} {(int)(p.y * Screen.Height)}" ) );
	}

	/// <summary>
	/// Joins the text of every Label under the panel FindPanel returns, in descendant order.
	/// </summary>
	private static string Text( string panelClass ) => string.Concat( ConsoleHost.FindPanel( panelClass ).Descendants.OfType<Label>().Select( l => l.Text ) );

	[Fact]
	public void TheLeverSetsTheSpeedTheGaugeShowsFuelDrainsWithSpeedTheEmptyTrainStopsAndSticksDroppedOnTheHoldRefuelIt()
	{
		var host = World.Load( GameScenes.World );
		var player = GameManager.LocalPlayer;
		var train = GameManager.Instance.SyncedTrain;
		var along = train.Components.Get<TrainAlongRail>();
		var lever = train.Components.Get<TrainSpeedControl>();
		var tank = train.Components.Get<TrainFuelTank>();
		player.WorldPosition = lever.PlayerStandAnchor.WorldPosition;
		// WithZ(0) flattens the direction, so the player faces the lever level, without pitch.
		player.WorldRotation = Rotation.LookAt( (lever.WorldPosition - player.WorldPosition).WithZ( 0f ) );
		host.Tick( 1 );
		// Use engages the lever from its stand anchor, and 90 ticks pass before the mouse drag
		// begins.
		host.Execute( "press Use" );
		host.Tick( 90 );

		MouseAt( host, lever.LeverPivot.Children[0].WorldPosition );
		host.Execute( "tick 1" );
		host.Execute( "hold Attack1" );
		host.Execute( "tick 1" );
		// Moving the mouse 1000 pixels above its current position is expected to push the lever to
		// its top (LeverPosition 1) and the train to MaxSpeed.
		host.Execute( FormattableString.Invariant( $"mouse {Mouse.Position.x} {Mouse.Position.y - 1000}" ) );
		host.Execute( "tick 1" );
		host.Execute( "release Attack1" );
		Assert.Equal( 1f, lever.LeverPosition );
		Assert.Equal( lever.MaxSpeed, along.Speed );
		host.Tick( 1 );
		// After one tick for the HUD, the gauge shows the speed times 0.036, truncated to an
		// integer, followed by " km/h".
		Assert.Equal( $"{(int)(lever.MaxSpeed * 0.036f)} km/h", Text( "speed-gauge-value" ) );

		// At 150 per second at full speed, the next 60 ticks (one second) should leave 150 of the
		// tank's 1000, and the 62 after that (just over a second) empty it, which stops the train.
		tank.FuelAtMaxSpeedPerSecond = 150f;
		host.Tick( 60 );
		Assert.Equal( 150f, tank.CurrentFuel, 2f );
		Assert.Equal( "150 / 1000", Text( "train-hold-fuel-display" ) );
		host.Tick( 62 );
		Assert.Equal( 0f, tank.CurrentFuel );
		Assert.Equal( 0f, along.Speed );

		// Drag the sticks from the bag's first slot onto the hold.
		var inventory = player.Components.Get<PlayerInventory>();
		inventory.TryAddItem( InventoryItem.FromResource( "stick", 2 ) );
		host.Execute( "press Inventory" );
		host.Execute( "down inventory-slot" );
		MouseAt( host, Named( "Hold_area" ).WorldPosition );
		host.Execute( "up" );
		// The release's frame already runs the train at full speed again.
		Assert.Equal( 200f - tank.FuelAtMaxSpeedPerSecond / 60f, tank.CurrentFuel, 0.01f );
		// The null-conditional skips empty slots, and no slot may still hold sticks.
		Assert.DoesNotContain( inventory.InventorySlots, item => item?.ResourceId == "stick" );
		Assert.Equal( lever.MaxSpeed, along.Speed );
		host.Execute( "press Use" );
	}

	[Fact]
	public void ConsecutiveCarsAreJoinedByGangwaysThatFollowThem()
	{
		var host = World.Load( GameScenes.World );
		var along = GameManager.Instance.SyncedTrain.Components.Get<TrainAlongRail>();
		var path = GameManager.Instance.PrimaryTrainRail;
		var gangways = Game.ActiveScene.GetAllComponents<TrainGangwayCars>().OrderBy( g => g.GameObject.Name ).ToList();
		// Sorted by name, the first gangway joins cars 0 and 1, and the second joins cars 1 and 2.
		Assert.Equal( [(along.CarsInOrder[0], along.CarsInOrder[1]), (along.CarsInOrder[1], along.CarsInOrder[2])], gangways.Select( g => (g.CarA, g.CarB) ) );

		for ( var i = 0; i < 2; i++ )
		{
			// Locomotive and wagon: between their sockets; wagon and flatcar (no sockets): between their decks' edges.
			Near( path.Evaluate( along.DistanceAlong - TrainPrefab.WagonArcOffset / 2f ) + Vector3.Up * 24f, gangways[0].WorldPosition );
			Near( path.Evaluate( along.DistanceAlong - (TrainPrefab.WagonArcOffset + TrainPrefab.FlatcarArcOffset) / 2f ) + Vector3.Up * 24f, gangways[1].WorldPosition );
			// The second gangway's collider is expected to span the arc gap between wagon and
			// flatcar, less 300.
			Assert.Equal( TrainPrefab.FlatcarArcOffset - TrainPrefab.WagonArcOffset - 300f, gangways[1].Components.Get<BoxCollider>().Scale.x, 0.01f );
			// The second pass moves the train 300 further and ticks once, so both gangways must
			// have followed.
			along.DistanceAlong += 300f;
			host.Tick( 1 );
		}
	}

	[Fact]
	public void TheTerminalOpensWithTheTrainParkedOrNoneAndItsPanelSpawnsTheTrain()
	{
		var host = World.Load( GameScenes.World );
		var player = GameManager.LocalPlayer;
		var terminal = Game.ActiveScene.GetAllComponents<TrainStationTerminal>().Single();
		var along = GameManager.Instance.SyncedTrain.Components.Get<TrainAlongRail>();
		// Standing 100 along +y from the terminal and turned to yaw −90, the player faces it.
		player.WorldPosition = terminal.WorldPosition + new Vector3( 0f, 100f, 0f );
		player.WorldRotation = Rotation.FromYaw( -90f );
		host.Tick( 1 );

		host.Execute( "press Use" );
		host.Tick( 1 );
		Assert.Same( terminal, TrainStationUIManager.ActiveTerminal );
		Assert.NotNull( ConsoleHost.FindPanel( "train-station-preview" ) );
		host.Execute( "click Fermer" );
		Assert.False( TrainStationUIManager.IsOpen );

		// Moving 2000 along the rail takes the train out of the station, and the terminal must
		// refuse interaction while it is away.
		along.DistanceAlong += 2000f;
		host.Tick( 2 );
		Assert.False( terminal.CanInteract( player.GameObject ) );

		// With the train destroyed the terminal opens again, and its spawn button must create a
		// new SyncedTrain whose locomotive stands at the station.
		GameManager.Instance.SyncedTrain.Destroy();
		host.Tick( 1 );
		host.Execute( "press Use" );
		host.Tick( 1 );
		host.Execute( "click train-station-spawn" );
		var train = GameManager.Instance.SyncedTrain;
		Assert.True( train.IsValid );
		Near( WorldScene.StationPosition, train.Components.Get<TrainAlongRail>().CarsInOrder[0].WorldPosition );
		host.Execute( "click Fermer" );
	}

	[Fact]
	public void TheTrackVisualAndTheGravelFollowTheRail()
	{
		World.Load( GameScenes.World );
		var rail = GameManager.Instance.PrimaryTrainRail;
		var visual = rail.Components.Get<TrainRailTrackVisual>();
		// The strips are the rail's children whose names start with RailViz_.
		var strips = rail.GameObject.Children.Where( go => go.Name.StartsWith( "RailViz_" ) ).Select( go => go.WorldPosition ).ToList();
		// There are two strips per step, with steps = ceil(TotalLength / StepAlongRail); for
		// example, length 1000 and step 64 give 16 steps and 32 strips.
		Assert.Equal( 2 * (int)MathF.Ceiling( rail.TotalLength / visual.StepAlongRail ), strips.Count );
		for ( var i = 0; i < strips.Count; i += 2 )
		{
			// The two strips of a step: a gauge apart, on each side of the rail.
			var middle = (strips[i] + strips[i + 1]) * 0.5f;
			// Consecutive strips form a pair, and their midpoint must lie within 0.5 of the rail's
			// nearest point.
			Near( rail.Evaluate( rail.ProjectClosestDistance( middle ) ), middle, 0.5f );
			Assert.Equal( visual.Gauge, (strips[i] - strips[i + 1]).Length, 0.01f );
		}

		var storage = Game.ActiveScene.GetAllComponents<Terrain>().Single().Storage;
		// Maps a world point to its control-map cell and keeps the low five bits. Each axis goes
		// from [−TerrainSize/2, TerrainSize/2] to [0, Resolution), with the row taken from y and
		// the column from x, and the index is row × Resolution + column. For example, TerrainSize
		// 10000 and Resolution 512 give x = 2500 column (0.25 + 0.5) × 512 = 384.
		uint Control( Vector3 world ) => storage.ControlMap[(int)((world.y / WorldScene.TerrainSize + 0.5f) * storage.Resolution) * storage.Resolution
			+ (int)((world.x / WorldScene.TerrainSize + 0.5f) * storage.Resolution)] & 0x1F;
		// On the rail, at arc 1234, the value must be 1, and at the yard it must be 0.
		Assert.Equal( 1u, Control( rail.Evaluate( 1234f ) ) );
		Assert.Equal( 0u, Control( WorldScene.YardPosition ) );
	}

	[Fact]
	public void InTheDriversSeatForwardDrivesLeftAndRightSteerTheWheelsCarryTheVanAndTheBotDrivesOnItsOwn()
	{
		var host = World.Load( GameScenes.World );
		var player = GameManager.LocalPlayer;
		var van = Named( "Van" );
		var vehicle = van.Components.Get<BaseVehicle>();
		var seat = van.Children.Single( go => go.Name == "DriverSeat" );
		var truck = Named( "BotTruck" );
		var truckStart = truck.WorldPosition;
		// The player starts on the ground 100 along +y from the seat, facing −y, and 60 ticks let
		// the van settle on all its wheels.
		player.WorldPosition = seat.WorldPosition.WithZ( 0f ) + new Vector3( 0f, 100f, 0f );
		player.WorldRotation = Rotation.FromYaw( -90f );
		host.Tick( 60 );
		Assert.All( van.Components.GetAll<VehicleWheel>( FindMode.InChildren ), w => Assert.True( w.IsGrounded ) );
		var parked = van.WorldPosition;

		host.Execute( "press Use" );
		Assert.Same( seat, player.SyncedSeat );
		host.Execute( "hold Forward" );
		host.Tick( 60 );
		// Holding only Forward must give throttle 1 and no steering.
		Assert.Equal( (1f, 0f), (vehicle.ThrottleInput, vehicle.SteerInput) );
		var moved = van.WorldPosition - parked;
		// The van must have gone more than 50 along +x, with little sideways or vertical drift.
		Assert.True( moved.x > 50f && MathF.Abs( moved.y ) < 1f && MathF.Abs( moved.z ) < 5f, $"{moved}" );

		host.Execute( "hold Left" );
		host.Tick( 60 );
		var yaw = van.WorldRotation.Angles().yaw;
		// Left must turn the van past 10 degrees of yaw, and Right, held twice as long, must bring
		// it back by more than 10.
		Assert.True( yaw > 10f, $"{yaw}" );
		host.Execute( "release Left" );
		host.Execute( "hold Right" );
		host.Tick( 120 );
		Assert.True( van.WorldRotation.Angles().yaw < yaw - 10f );
		host.Execute( "release Right" );
		host.Execute( "release Forward" );
		host.Tick( 1 );
		Assert.Equal( (0f, 0f), (vehicle.ThrottleInput, vehicle.SteerInput) );
		// With the keys released, both inputs return to zero and the player still sits exactly on
		// the seat.
		Assert.Equal( seat.WorldPosition, player.WorldPosition );
		host.Execute( "press Vault" );

		// The bot truck received no input, yet it must have moved more than 50 horizontally and
		// turned.
		Assert.True( (truck.WorldPosition - truckStart).WithZ( 0f ).Length > 50f );
		Assert.NotEqual( 0f, truck.WorldRotation.Angles().yaw );
	}
}
