using Sandbox;

/// <summary>
/// Point d'attache latéral sur une caisse de train : passerelle avant/arrière relative à cette caisse.
/// </summary>
[Title( "Train Gangway Socket" )]
public sealed class TrainGangwaySocket : Component
{
	/// <summary>Quel côté de cette caisse ce socket couple (passerelle dans le sens de roulage).</summary>
	[Property]
	public GangwaySocketSide Side { get; set; }

	protected override void DrawGizmos()
	{
		Gizmo.Draw.Color = Side == GangwaySocketSide.Back ? Color.Green.WithAlpha( 0.85f ) : Color.Red.WithAlpha( 0.85f );
		Gizmo.Draw.LineBBox( BBox.FromPositionAndSize( Vector3.Zero, new Vector3( 10f, 10f, 10f ) ) );
	}
}
