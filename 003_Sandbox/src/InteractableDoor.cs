/*
 * Swings a door between two rotations fixed at start. Each interaction flips the open state and
 * picks a new target, and every frame eases the local rotation toward that target.
 */
using Sandbox;

[Description( "A door that the player can open and close by interacting. " +
              "Place this component on the door's pivot GameObject. " +
              "The door rotates around its local Y-axis by <see cref=\"OpenAngle\"/> degrees." )]
public sealed class InteractableDoor : InteractableBase
{
	[Property, Description( "How many degrees the door swings open on the yaw axis." )]
	public float OpenAngle { get; set; } = 90f;

	[Property, Range( 0f, 20f ), DefaultValue( 6f ), Description( "Rotation interpolation speed (0 = instant)." )]
	public float OpenSpeed { get; set; } = 6f;

	[Property, Description( "Whether the door is currently open." )]
	public bool IsOpen { get; private set; }

	public override string InteractLabel => IsOpen ? "Fermer" : "Ouvrir";

	private Rotation _closedRotation;
	private Rotation _openRotation;
	private Rotation _targetRotation;

	protected override void OnStart()
	{
		// The closed pose is the local rotation the object has at start. The open pose adds
		// OpenAngle to its yaw, so yaw 0 with the default 90 gives yaw 90.
		_closedRotation = LocalRotation;
		var angles = _closedRotation.Angles();
		angles.yaw += OpenAngle;
		_openRotation = angles.ToRotation();
		_targetRotation = _closedRotation;
	}

	protected override void OnUpdate()
	{
		if ( OpenSpeed <= 0f )
		{
			LocalRotation = _targetRotation;
			return;
		}
		// The lerp fraction is Time.Delta * OpenSpeed, so at 60 fps with speed 6 the door covers
		// 10% of the remaining gap each frame and slows as it closes in.
		LocalRotation = Rotation.Lerp( LocalRotation, _targetRotation, Time.Delta * OpenSpeed );
	}

	public override void Interact( GameObject interactor )
	{
		// Toggling mid-swing only changes the target, and the swing carries on from the current
		// rotation.
		IsOpen = !IsOpen;
		_targetRotation = IsOpen ? _openRotation : _closedRotation;
	}
}
