using Sandbox;

public sealed partial class BaseVehicle
{
	private bool TrySimulateWheel( VehicleWheel wheel, Vector3 forward, Vector3 up, Vector3 bodyOrigin, Vector3 velocity, Vector3 angularVelocity,
		float steerAngle, out Vector3 rayStart, out Vector3 springForce, out Vector3 friction ) => throw new NotImplementedException();

	private void TryLogSteeringPhysics( float steerAngle, Vector3 forward, Vector3 up, Vector3 velocity, Vector3 angularVelocity,
		float horizontalSpeed, string tag ) => throw new NotImplementedException();
}
