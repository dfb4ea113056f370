// Stand-in for the game engine: position, rotation and scale of an object.
public struct Transform
{
	public Vector3 Position;
	public Rotation Rotation;
	public Vector3 Scale;

	public Transform( Vector3 position, Rotation rotation, float scale = 1f )
	{
		Position = position;
		Rotation = rotation;
		Scale = scale;
	}

	public readonly Vector3 Up => Rotation.Up;

	public readonly Vector3 PointToWorld( in Vector3 local ) => Position + Rotation * (local * Scale);

	public readonly Vector3 PointToLocal( in Vector3 world ) => (Rotation.Conjugate * (world - Position)) / Scale;
}
