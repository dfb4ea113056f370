using Sandbox;

/// <summary>
/// Place this component on a child GameObject at each wheel arch position.
/// <see cref="BaseVehicle"/> collects all VehicleWheel children and
/// raycasts downward from each wheel transform's world position for spring/damper suspension.
/// <see cref="VehicleWheel.IsSteeringWheel"/> — front wheels that get the steer angle (yaw about world up).
/// <see cref="VehicleWheel.IsDriveWheel"/> — wheels that receive engine torque (longitudinal force), split evenly.
/// If no wheel is marked <see cref="VehicleWheel.IsDriveWheel"/>, every wheel is treated as driven (fallback).
/// If none are <see cref="VehicleWheel.IsSteeringWheel"/>, steer angle is applied to every wheel (fallback).
/// </summary>
public sealed class VehicleWheel : Component
{
	[Property]
	[Description( "Front wheels that turn with the steering input." )]
	public bool IsSteeringWheel { get; set; }

	[Property]
	[Description( "Wheels that receive engine drive force." )]
	public bool IsDriveWheel { get; set; }

	[Description( "Current spring compression in units (0 = fully extended)." )]
	public float Compression { get; set; }

	[Description( "Compression from the previous fixed frame, used for damper velocity." )]
	public float PrevCompression { get; set; }

	[Description( "True when the raycast hit the ground this frame." )]
	public bool IsGrounded { get; set; }
}
