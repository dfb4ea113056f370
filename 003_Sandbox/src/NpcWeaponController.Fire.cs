using Sandbox;

public sealed partial class NpcWeaponController
{
	/// <summary>Host : tire (rafales, cadence, dispersion) sur la cible si la ligne de tir est dégagée.</summary>
	public bool TryFireAt( GameObject target ) => throw new NotImplementedException();

	private Vector3 GetMuzzlePosition() => throw new NotImplementedException();
}
