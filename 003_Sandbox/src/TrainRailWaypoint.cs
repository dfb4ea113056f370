using Sandbox;

/// <summary>
/// Marqueur sur un enfant d’un GO qui porte <span style="color: #4EC9B0;">TrainRailPath</span> : avec <span style="color: #4EC9B0;">TrainRailPath</span>.<span style="color: #DCDCDC;">AutoCollectChildWaypoints</span>, l’ordre des points suit <span style="color: #4EC9B0;">TrainRailWaypoint</span>.<span style="color: #DCDCDC;">Order</span>.
/// </summary>
[Title( "Train Rail Waypoint" )]
public sealed class TrainRailWaypoint : Component
{
	[Property]
	public int Order { get; set; }
}
