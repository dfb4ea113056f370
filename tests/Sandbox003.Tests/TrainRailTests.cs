/*
 * Builds a bare scene with a main rail ending at a junction, and checks that a train reaching the
 * end of its rail moves onto the junction's active branch.
 */
using Sandbox003.Example.Scenes;

using static Sandbox003.Tests.World;

namespace Sandbox003.Tests;

public class TrainRailTests
{
	/// <summary>A rail through the points, waypoints created in reverse so only their Order sorts them.</summary>
	private static TrainRailPath Rail( bool loop, params Vector3[] points )
	{
		var go = GameScenes.Object( "Rail" );
		var rail = go.Components.Create<TrainRailPath>();
		rail.ClosedLoop = loop;
		// Waypoints are added from last to first, so the rail must sort them by Order rather than
		// by creation.
		for ( var i = points.Length - 1; i >= 0; i-- )
			GameScenes.Object( $"Waypoint_{i}", go, points[i] ).Components.Create<TrainRailWaypoint>().Order = i;
		return rail;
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
		// At 60 per second for 120 ticks (two seconds), the train covers 120: 100 to the end of
		// the main rail, then 20 along the right branch (ActiveBranch 1), ending at (100, 20, 0).
		Near( new( 100, 20, 0 ), train.WorldPosition );
	}
}
