using Sandbox;

/// <summary>Which local axis of the vehicle prefab defines its "forward" direction.</summary>
public enum VehicleForwardAxis
{
	[Description( "Local +X (WorldRotation.Forward)" )]
	Forward,
	[Description( "Local -X (WorldRotation.Backward)" )]
	Backward,
	[Description( "Local +Y (WorldRotation.Left) — default for the bus model" )]
	Left,
	[Description( "Local -Y (WorldRotation.Right)" )]
	Right
}
