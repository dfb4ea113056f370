// Stand-in for the game engine: the scene's physics settings.
namespace Sandbox;

public sealed class PhysicsWorld
{
	/// <summary>Acceleration that pulls Rigidbodies with Gravity on, in units per second squared.</summary>
	public Vector3 Gravity { get; set; } = new( 0f, 0f, -800f );
}
