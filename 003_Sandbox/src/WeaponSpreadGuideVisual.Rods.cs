using Sandbox;

public sealed partial class WeaponSpreadGuideVisual
{
	/// <summary>Place une tige (dev box) dans l’espace du canon, le long de <paramref name="dirWorld"/>.</summary>
	private static void ApplyRodInMuzzleSpace( GameObject muzzle, GameObject rod, Vector3 dirWorld, float length, float thickness, float devBoxExtent ) => throw new NotImplementedException();
}
