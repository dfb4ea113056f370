using Sandbox;

/// <summary>
/// Pose sur les GameObjects de passerelle créés par <see cref="TrainCouplingManager"/>.
/// Permet de retrouver le bon <see cref="TrainPlatform"/> (caisse A ou B) quand le joueur
/// marche sur la passerelle.
/// </summary>
[Description(
	"Pose sur les GameObjects de passerelle créés par <span style=\"color: #4EC9B0;\">TrainCouplingManager</span>. " +
	"Permet de retrouver le bon <span style=\"color: #4EC9B0;\">TrainPlatform</span> " +
	"(caisse A ou B) quand le joueur marche sur la passerelle." )]
public sealed class TrainGangwayCars : Component
{
	[Property] public GameObject CarA { get; set; }
	[Property] public GameObject CarB { get; set; }

	/// <summary>Caisses la plus proche des pieds du joueur (plan XY).</summary>
	[Description( "Caisses la plus proche des pieds du joueur (plan XY)." )]
	public TrainPlatform ResolvePlatformForFeet( Vector3 worldFeet )
	{
		if ( CarA is null || !CarA.IsValid || CarB is null || !CarB.IsValid )
			return null;

		var pa = CarA.Components.Get<TrainPlatform>();
		var pb = CarB.Components.Get<TrainPlatform>();
		if ( pa is null || !pa.IsValid )
			return pb;
		if ( pb is null || !pb.IsValid )
			return pa;

		var distA = (worldFeet - CarA.WorldPosition).WithZ( 0f ).LengthSquared;
		var distB = (worldFeet - CarB.WorldPosition).WithZ( 0f ).LengthSquared;
		return distA <= distB ? pa : pb;
	}
}
