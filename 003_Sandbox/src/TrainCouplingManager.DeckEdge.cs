using Sandbox;

public sealed partial class TrainCouplingManager
{
	/// <summary>Point du bord du plancher de <paramref name="car"/> vers sa voisine (caisse sans <see cref="TrainGangwaySocket"/>).</summary>
	private static Vector3 GetDeckEdgeWorldTowardPartner( GameObject car, Vector3 dirFlat ) => throw new NotImplementedException();
}
