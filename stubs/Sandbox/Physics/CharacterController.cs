// Stand-in for the game engine: a character moved by the game's own calls to Accelerate, ApplyFriction and Move.
// The ground is flat: the highest solid collider top under the character's position (stepping up to StepHeight),
// or z = 0 where there is none. Walls do not block it.
namespace Sandbox;

public class CharacterController : Component
{
	/// <summary>How far up a character steps onto a collider top it walks into.</summary>
	internal const float StepHeight = 18f;

	/// <summary>How quickly Accelerate reaches the wished speed (times that speed, per second).</summary>
	internal const float Acceleration = 10f;

	public Vector3 Velocity { get; set; }

	/// <summary>The feet (the object's position) stand on the ground below them.</summary>
	public bool IsOnGround => WorldPosition.z <= Ground( WorldPosition ) + 0.1f;

	/// <summary>
	/// Adds speed along the wished velocity's direction, at most Acceleration x its length x Time.Delta per call,
	/// until the velocity along that direction reaches the wished speed.
	/// </summary>
	public void Accelerate( Vector3 wishVelocity )
	{
		var wishSpeed = wishVelocity.Length;
		if ( wishSpeed <= 0f )
			return;
		var direction = wishVelocity / wishSpeed;
		var missing = wishSpeed - Vector3.Dot( Velocity, direction );
		if ( missing <= 0f )
			return;
		Velocity += direction * MathF.Min( Acceleration * wishSpeed * Time.Delta, missing );
	}

	/// <summary>Slows the velocity by friction x max(speed, stopSpeed) x Time.Delta, down to a stop.</summary>
	public void ApplyFriction( float friction, float stopSpeed = 140f )
	{
		var speed = Velocity.Length;
		if ( speed <= 0f )
			return;
		var drop = MathF.Max( speed, stopSpeed ) * friction * Time.Delta;
		Velocity *= MathF.Max( speed - drop, 0f ) / speed;
	}

	/// <summary>Moves by Velocity x Time.Delta; it lands on (or steps up onto) the ground instead of going through it.</summary>
	public void Move()
	{
		var position = WorldPosition;
		var next = position + Velocity * Time.Delta;
		var ground = Ground( next, position.z );
		if ( next.z < ground )
		{
			next.z = ground;
			if ( Velocity.z < 0f )
				Velocity = Velocity.WithZ( 0f );
		}
		WorldPosition = next;
	}

	private float Ground( Vector3 position ) => Ground( position, position.z );

	private float Ground( Vector3 position, float feet ) => Scene.GroundHeight( position, feet + StepHeight, GameObject );
}
