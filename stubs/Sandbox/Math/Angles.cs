// Stand-in for the game engine: Euler angles in degrees (pitch around Y, yaw around Z, roll around X).
public struct Angles
{
	public float pitch;
	public float yaw;
	public float roll;

	public Angles( float pitch, float yaw, float roll )
	{
		this.pitch = pitch;
		this.yaw = yaw;
		this.roll = roll;
	}

	public readonly Rotation ToRotation() => Rotation.From( this );
}
