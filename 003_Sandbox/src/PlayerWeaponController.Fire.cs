using Sandbox;

public sealed partial class PlayerWeaponController
{
	private Vector3 GetMuzzlePosition() => throw new NotImplementedException();
}
