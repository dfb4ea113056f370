using Sandbox;

public sealed partial class CarryableProp
{
	/// <summary>
	/// Prise : Rigidbody sans gravité ni mouvement physique ; lâcher : physique, vitesse et rotation de lancer (roulis
	/// autour de l’axe long + petit balancement, en proportion de la vitesse de lancer).
	/// </summary>
	private void ApplyCarryPhysicsHost( bool pickup, Vector3 dropVelocity, bool applyCylinderSpin )
	{
		EnsureRigidbody();
		if ( _rb is null || !_rb.IsValid )
			return;

		_rb.MotionEnabled = !pickup;
		_rb.Gravity = !pickup;
		_rb.Velocity = pickup ? Vector3.Zero : dropVelocity;
		_rb.AngularVelocity = Vector3.Zero;
		if ( pickup || !applyCylinderSpin )
			return;

		var spin = MathX.Clamp( dropVelocity.Length / ThrowForce, 0f, 1f );
		var longAxis = (WorldRotation * LocalLongAxis).Normal;
		var wobbleAxis = Vector3.Cross( longAxis, Vector3.Up ).Normal;
		_rb.AngularVelocity = (longAxis * ThrowSpinRadPerSec + wobbleAxis * ThrowWobbleRadPerSec) * spin;
	}
}
