using Sandbox003.Example.Scenes;

namespace Sandbox003.Tests;

public class TrainRailTests
{
	/// <summary>A rail through the points, waypoints created in reverse so only their Order sorts them.</summary>
	private static TrainRailPath Rail( bool loop, params Vector3[] points )
	{
		var go = GameScenes.Object( "Rail" );
		var rail = go.Components.Create<TrainRailPath>();
		rail.ClosedLoop = loop;
		for ( var i = points.Length - 1; i >= 0; i-- )
			GameScenes.Object( $"Waypoint_{i}", go, points[i] ).Components.Create<TrainRailWaypoint>().Order = i;
		return rail;
	}

	private static void Near( Vector3 expected, Vector3 actual ) => Assert.True( (expected - actual).Length < 0.01f, $"{actual} is not {expected}" );

	[Fact]
	public void ArcLengthRunsAlongOrderedWaypointsAndWrapsOnALoop()
	{
		new Scene();
		var square = Rail( true, new( 0, 0, 0 ), new( 100, 0, 0 ), new( 100, 100, 0 ), new( 0, 100, 0 ) );

		Assert.Equal( 400f, square.TotalLength, 0.01f );
		Near( new( 100, 50, 0 ), square.Evaluate( 150f ) );
		Near( new( 0, 50, 0 ), square.Evaluate( -50f ) );
		Near( new( 50, 0, 0 ), square.Evaluate( 450f ) );
		Near( new( 0, 1, 0 ), square.GetTangent( 150f ) );
		Near( new( 0.70711f, -0.70711f, 0 ), square.GetSmoothedPlanarTangent( 400f, 10f ) );
	}

	[Fact]
	public void ProjectionFindsTheClosestPointAndAnOpenRailClamps()
	{
		new Scene();
		var line = Rail( false, new( 0, 0, 0 ), new( 100, 0, 0 ), new( 100, 100, 0 ) );

		Assert.Equal( 160f, line.ProjectClosestDistance( new( 130, 60, 5 ) ), 0.01f );
		Assert.Equal( 0f, line.ProjectClosestDistance( new( -50, -10, 0 ) ), 0.01f );
		Near( new( 100, 100, 0 ), line.Evaluate( 500f ) );
		Near( new( 0, 0, 0 ), line.Evaluate( -20f ) );
	}

	[Fact]
	public void AtTheEndOfItsRailATrainTakesTheJunctionsActiveBranch()
	{
		var host = new ConsoleHost();
		new Scene();
		var main = Rail( false, new( 0, 0, 0 ), new( 100, 0, 0 ) );
		var left = Rail( false, new( 100, 0, 0 ), new( 100, -200, 0 ) );
		var right = Rail( false, new( 100, 0, 0 ), new( 100, 200, 0 ) );
		var junction = GameScenes.Object( "Junction" ).Components.Create<TrainRailJunction>();
		junction.Branches = [left, right];
		junction.ActiveBranch = 1;
		var train = GameScenes.Object( "Train" ).Components.Create<TrainAlongRail>();
		train.Path = main;
		train.EndBehavior = TrainRailEndBehavior.Stop;
		train.EndJunction = junction;
		train.Speed = 60f;

		host.Tick( 120 );

		Assert.Same( right, train.Path );
		Near( new( 100, 20, 0 ), train.WorldPosition );
	}
}
