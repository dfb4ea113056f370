// Stand-in for the game engine: a ray from a position along a direction.
public struct Ray
{
	public Vector3 Position;
	public Vector3 Forward;

	public Ray( Vector3 position, Vector3 forward )
	{
		Position = position;
		Forward = forward;
	}
}
