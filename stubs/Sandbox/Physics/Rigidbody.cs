// Stand-in for the game engine: a body moved by its velocity each fixed step (Scene.StepPhysics).
// Forces change the velocity at once (a = F / Mass over the step); gravity pulls it down when on, and it then
// rests on the ground below it (Scene.GroundHeight). Bodies do not push each other.
namespace Sandbox;

public class Rigidbody : Component
{
	[Property] public Vector3 Velocity { get; set; }

	/// <summary>Radians per second around each world axis.</summary>
	[Property] public Vector3 AngularVelocity { get; set; }

	[Property] public float Mass { get; set; } = 1f;
	[Property] public bool Gravity { get; set; } = true;
	[Property] public float GravityScale { get; set; } = 1f;
	[Property] public float LinearDamping { get; set; }

	/// <summary>When off the body stays where it is put.</summary>
	[Property] public bool MotionEnabled { get; set; } = true;

	[Property] public PhysicsLock Locking { get; set; }
	[Property] public bool CollisionUpdateEventsEnabled { get; set; }
	[Property] public bool EnhancedCcd { get; set; }

	public void ApplyForce( Vector3 force ) => Velocity += force / Mass * Time.Delta;

	/// <summary>Changes the spin at once like ApplyForce does the velocity (the body's inertia is taken as its Mass).</summary>
	public void ApplyTorque( Vector3 torque ) => AngularVelocity += torque / Mass * Time.Delta;

	/// <summary>Like ApplyForce: the turn a force off the centre would give is not simulated.</summary>
	public void ApplyForceAt( Vector3 position, Vector3 force ) => ApplyForce( force );

	/// <summary>One fixed step: gravity, damping and locks change the velocity, then the body moves and rests on the ground.</summary>
	internal void Step( float delta )
	{
		if ( !MotionEnabled )
			return;

		var velocity = Velocity;
		if ( Gravity )
			velocity += Scene.PhysicsWorld.Gravity * GravityScale * delta;
		if ( LinearDamping > 0f )
			velocity /= 1f + LinearDamping * delta;
		var spin = AngularVelocity;
		var locks = Locking;
		velocity = new Vector3( locks.X ? 0f : velocity.x, locks.Y ? 0f : velocity.y, locks.Z ? 0f : velocity.z );
		spin = new Vector3( locks.Roll ? 0f : spin.x, locks.Pitch ? 0f : spin.y, locks.Yaw ? 0f : spin.z );

		var position = WorldPosition;
		var next = position + velocity * delta;
		if ( Gravity )
		{
			var bottom = BottomOffset();
			var ground = Scene.GroundHeight( next, position.z + bottom + 1f, GameObject );
			if ( next.z + bottom < ground )
			{
				next.z = ground - bottom;
				velocity.z = MathF.Max( velocity.z, 0f );
			}
		}

		Velocity = velocity;
		AngularVelocity = spin;
		WorldPosition = next;
		if ( !spin.IsNearlyZero() )
			WorldRotation = Rotation.FromAxis( spin, spin.Length * delta * (180f / MathF.PI) ) * WorldRotation;
	}

	/// <summary>Height of the lowest point of the body's solid colliders below its position (0 without any).</summary>
	private float BottomOffset()
	{
		var lowest = Components.GetAll<Collider>( FindMode.EnabledInSelfAndDescendants )
			.Where( c => !c.IsTrigger && c.HasShape )
			.Select( c => c.GetWorldBounds()?.Mins.z ?? WorldPosition.z )
			.DefaultIfEmpty( WorldPosition.z )
			.Min();
		return lowest - WorldPosition.z;
	}
}

/// <summary>Which axes of a Rigidbody's motion are held still.</summary>
public struct PhysicsLock
{
	[Property] public bool X { get; set; }
	[Property] public bool Y { get; set; }
	[Property] public bool Z { get; set; }
	[Property] public bool Pitch { get; set; }
	[Property] public bool Yaw { get; set; }
	[Property] public bool Roll { get; set; }
}
