using Sandbox;

public sealed partial class CarryableProp
{
	/// <summary>Prise : Rigidbody sans gravité ni mouvement physique ; lâcher : physique, vitesse et rotation de lancer.</summary>
	private void ApplyCarryPhysicsHost( bool pickup, Vector3 dropVelocity, bool applyCylinderSpin ) => throw new NotImplementedException();
}
