using Sandbox;

public sealed partial class WeaponSpreadGuideVisual
{
	/// <summary>
	/// Place une tige (dev box) dans l’espace du canon, le long de <paramref name="dirWorld"/> : elle part du canon,
	/// mesure <paramref name="length"/> × <paramref name="thickness"/> (la dev box fait <paramref name="devBoxExtent"/> de côté)
	/// et suit ensuite le canon, dont elle est l’enfant.
	/// </summary>
	private static void ApplyRodInMuzzleSpace( GameObject muzzle, GameObject rod, Vector3 dirWorld, float length, float thickness, float devBoxExtent )
	{
		rod.WorldPosition = muzzle.WorldPosition + dirWorld * (length * 0.5f);
		rod.WorldRotation = Rotation.LookAt( dirWorld );
		rod.WorldScale = new Vector3( length, thickness, thickness ) / devBoxExtent;
	}
}
