using System.Linq;
using Sandbox;

public sealed partial class TrainCouplingManager
{
	/// <summary>
	/// Point du bord du plancher de <paramref name="car"/> vers sa voisine (caisse sans <see cref="TrainGangwaySocket"/>) :
	/// le point du plancher (collider tagué <c>train_floor</c>) le plus proche de la voisine, à hauteur du dessus du plancher.
	/// <paramref name="dirFlat"/> va du pivot de la caisse à celui de la voisine.
	/// </summary>
	private static Vector3 GetDeckEdgeWorldTowardPartner( GameObject car, Vector3 dirFlat )
	{
		var deck = car.Components.GetAll<Collider>( FindMode.EnabledInSelfAndDescendants )
			.FirstOrDefault( c => !c.IsTrigger && c.GameObject.Tags.Has( "train_floor" ) );
		if ( deck is null )
			return car.WorldPosition;
		return deck.FindClosestPoint( car.WorldPosition + dirFlat + car.WorldRotation.Up * 10000f );
	}
}
