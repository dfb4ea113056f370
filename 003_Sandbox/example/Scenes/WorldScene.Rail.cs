namespace Sandbox003.Example.Scenes;

public static partial class WorldScene
{
	/// <summary>Where the station stands, on the rail's south straight (the train runs towards +x there).</summary>
	public static readonly Vector3 StationPosition = new( 0f, -1000f, 0f );

	/// <summary>A closed loop of eight waypoints (a rounded rectangle of 4000 x 2000 units).</summary>
	private static TrainRailPath BuildRail()
	{
		var go = GameScenes.Object( "Rail" );
		go.Tags.Add( "rail" );
		var rail = go.Components.Create<TrainRailPath>();
		rail.ClosedLoop = true;

		Vector3[] points =
		[
			new( -1500f, -1000f, 0f ), new( 1500f, -1000f, 0f ), new( 2000f, -500f, 0f ), new( 2000f, 500f, 0f ),
			new( 1500f, 1000f, 0f ), new( -1500f, 1000f, 0f ), new( -2000f, 500f, 0f ), new( -2000f, -500f, 0f ),
		];
		for ( var i = 0; i < points.Length; i++ )
			GameScenes.Object( $"Waypoint_{i}", go, points[i] ).Components.Create<TrainRailWaypoint>().Order = i;
		return rail;
	}

	/// <summary>The station: a platform, the train's spawn point on the rail, the parking zone and the terminal.</summary>
	private static GameObject BuildStation()
	{
		var station = GameScenes.Object( "Station", position: StationPosition );

		var platform = GameScenes.Object( "Platform", station );
		GameScenes.Collider( platform, new Vector3( 1600f, 800f, 10f ), new Vector3( 0f, 0f, -5f ) );

		GameScenes.Object( "TrainSpawnPoint", station );

		var parking = GameScenes.Object( "ParkingZone", station, new Vector3( 0f, 0f, 50f ) );
		parking.Components.Create<TrainStationParkingZone>();
		GameScenes.Collider( parking, new Vector3( 1400f, 400f, 200f ), trigger: true );

		var terminal = GameScenes.Object( "Terminal", station, new Vector3( 0f, -250f, 0f ) );
		terminal.Components.Create<TrainStationTerminal>();
		GameScenes.Collider( terminal, new Vector3( 40f, 40f, 100f ), new Vector3( 0f, 0f, 50f ) );
		GameScenes.Model( terminal, new Color( 0.3f, 0.5f, 0.8f ) );
		return station;
	}
}
