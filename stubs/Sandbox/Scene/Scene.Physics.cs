// Stand-in for the game engine: the scene's physics step, traces, gravity and navigation.
// Each fixed step: Rigidbodies and NavMeshAgents move, then trigger and collision overlaps are compared with the
// last step. Enter/exit go to the ITriggerListener components of the trigger collider's own GameObject (the other
// collider is the argument); start/update go to the ICollisionListener components of each solid collider's GameObject.
namespace Sandbox;

public partial class Scene
{
	/// <summary>Enabled colliders of this scene, in the order they were enabled.</summary>
	internal readonly List<Collider> colliders = new();

	public SceneTrace Trace => new( this );

	public PhysicsWorld PhysicsWorld { get; } = new();

	public Navigation.NavMesh NavMesh { get; } = new();

	partial void StepPhysics( float delta )
	{
		foreach ( var body in GetAllComponents<Rigidbody>().Where( b => b.on ) )
			body.Step( delta );
		foreach ( var agent in GetAllComponents<NavMeshAgent>().Where( a => a.on ) )
			agent.Step( delta );

		foreach ( var collider in colliders.ToList() )
		{
			var triggers = collider.IsTrigger ? Listeners<Internal.ITriggerListener>( collider ) : [];
			var solids = collider.IsTrigger ? [] : Listeners<Component.ICollisionListener>( collider );
			if ( triggers.Count == 0 && solids.Count == 0 )
			{
				collider.contacts.Clear();
				continue;
			}

			var now = colliders.Where( other => (collider.IsTrigger || !other.IsTrigger) && collider.Overlaps( other ) ).ToList();
			var before = collider.contacts.ToList();
			collider.contacts.Clear();
			collider.contacts.UnionWith( now );

			foreach ( var other in before.Where( c => !now.Contains( c ) ) )
				triggers.ForEach( l => l.OnTriggerExit( other ) );
			foreach ( var other in now )
			{
				if ( !before.Contains( other ) )
					triggers.ForEach( l => l.OnTriggerEnter( other ) );
				var collision = new Collision { Other = new CollisionSource { GameObject = other.GameObject } };
				if ( !before.Contains( other ) )
					solids.ForEach( l => l.OnCollisionStart( collision ) );
				else if ( collider.Components.Get<Rigidbody>()?.CollisionUpdateEventsEnabled == true )
					solids.ForEach( l => l.OnCollisionUpdate( collision ) );
			}
		}
	}

	private static List<T> Listeners<T>( Collider collider ) =>
		collider.GameObject.Components.list.Where( c => c.on && !c.destroyed ).OfType<T>().ToList();

	/// <summary>
	/// The ground under <paramref name="position"/>: the highest top, no higher than <paramref name="maxTop"/>, of the
	/// solid colliders whose bounds contain it on X and Y (those of <paramref name="self"/> and below it left out); z = 0
	/// where there is none.
	/// </summary>
	internal float GroundHeight( Vector3 position, float maxTop, GameObject self )
	{
		var ground = float.NegativeInfinity;
		foreach ( var collider in colliders )
		{
			if ( collider.IsTrigger || collider.destroyed || collider.GetWorldBounds() is not BBox b || b.Maxs.z > maxTop || b.Maxs.z <= ground )
				continue;
			if ( position.x < b.Mins.x || position.x > b.Maxs.x || position.y < b.Mins.y || position.y > b.Maxs.y )
				continue;
			if ( IsInside( collider.GameObject, self ) )
				continue;
			ground = b.Maxs.z;
		}
		return float.IsNegativeInfinity( ground ) ? 0f : ground;
	}

	private static bool IsInside( GameObject go, GameObject root )
	{
		for ( ; go is not null; go = go.Parent )
		{
			if ( go == root )
				return true;
		}
		return false;
	}
}
