// Stand-in for the game engine: traces through the scene's box and sphere colliders.
// A ray passes through a shape it starts inside (so a trace from inside its own object goes on); a sphere that
// starts overlapping a shape hits it at once. Triggers are hit only with HitTriggers(). A miss ends at the end point.
// The flat ground at z = 0 (where characters stand when no collider is below them) is hit too, as the scene's own
// object, by a trace without WithTag that goes down through it.
namespace Sandbox;

public readonly struct SceneTrace
{
	private readonly Scene scene;
	private readonly Vector3 from;
	private readonly Vector3 to;
	private readonly float radius;
	private readonly bool hitTriggers;
	private readonly GameObject[] ignored;
	private readonly string[] withTags;
	private readonly string[] withoutTags;

	internal SceneTrace( Scene scene ) : this( scene, default, default, 0f, false, [], [], [] )
	{
	}

	private SceneTrace( Scene scene, Vector3 from, Vector3 to, float radius, bool hitTriggers, GameObject[] ignored, string[] withTags, string[] withoutTags )
	{
		this.scene = scene;
		this.from = from;
		this.to = to;
		this.radius = radius;
		this.hitTriggers = hitTriggers;
		this.ignored = ignored;
		this.withTags = withTags;
		this.withoutTags = withoutTags;
	}

	public SceneTrace Ray( Vector3 from, Vector3 to ) => new( scene, from, to, 0f, hitTriggers, ignored, withTags, withoutTags );

	public SceneTrace Ray( Ray ray, float distance ) => Ray( ray.Position, ray.Position + ray.Forward.Normal * distance );

	public SceneTrace Sphere( float radius, Vector3 from, Vector3 to ) => new( scene, from, to, radius, hitTriggers, ignored, withTags, withoutTags );

	/// <summary>Skips the colliders of this object and of everything below it.</summary>
	public SceneTrace IgnoreGameObjectHierarchy( GameObject gameObject ) =>
		new( scene, from, to, radius, hitTriggers, [.. ignored, gameObject], withTags, withoutTags );

	/// <summary>Only colliders whose own GameObject has this tag.</summary>
	public SceneTrace WithTag( string tag ) => new( scene, from, to, radius, hitTriggers, ignored, [.. withTags, tag], withoutTags );

	/// <summary>Skips colliders whose own GameObject has any of these tags.</summary>
	public SceneTrace WithoutTags( params string[] tags ) => new( scene, from, to, radius, hitTriggers, ignored, withTags, [.. withoutTags, .. tags] );

	public SceneTrace HitTriggers() => new( scene, from, to, radius, true, ignored, withTags, withoutTags );

	/// <summary>The nearest hit along the trace.</summary>
	public SceneTraceResult Run()
	{
		var result = new SceneTraceResult { HitPosition = to, EndPosition = to, Distance = (to - from).Length };
		var length = result.Distance;
		var best = float.PositiveInfinity;
		foreach ( var collider in scene?.colliders ?? [] )
		{
			if ( !Accepts( collider ) )
				continue;
			var fraction = collider.Sweep( from, to, radius, out var normal, out var inside );
			if ( fraction is not float t || t >= best )
				continue;
			if ( radius <= 0f && (inside || t * length < 0.01f) )
				continue;
			best = t;
			var end = from + (to - from) * t;
			var direction = length > 0f ? (to - from) / length : Vector3.Up;
			result = new SceneTraceResult
			{
				Hit = true,
				GameObject = collider.GameObject,
				EndPosition = end,
				HitPosition = inside ? end : end - normal * radius,
				Normal = inside ? -direction : normal,
				Distance = t * length,
			};
		}
		var ground = from.z > radius && to.z < radius ? (from.z - radius) / (from.z - to.z) : float.PositiveInfinity;
		if ( withTags.Length == 0 && ground < best )
		{
			var end = from + (to - from) * ground;
			result = new SceneTraceResult
			{
				Hit = true,
				GameObject = scene,
				EndPosition = end,
				HitPosition = end.WithZ( 0f ),
				Normal = Vector3.Up,
				Distance = ground * length,
			};
		}
		return result;
	}

	private bool Accepts( Collider collider )
	{
		if ( !collider.HasShape || collider.destroyed || (collider.IsTrigger && !hitTriggers) )
			return false;
		var tags = collider.GameObject.Tags;
		if ( withTags.Any( t => !tags.Has( t ) ) || withoutTags.Any( tags.Has ) )
			return false;
		for ( var go = collider.GameObject; go is not null; go = go.Parent )
		{
			if ( ignored.Contains( go ) )
				return false;
		}
		return true;
	}
}

public struct SceneTraceResult
{
	public bool Hit;
	public GameObject GameObject;

	/// <summary>Where the trace touched the collider.</summary>
	public Vector3 HitPosition;

	/// <summary>Where the trace stopped: the hit, or the end point on a miss.</summary>
	public Vector3 EndPosition;

	public Vector3 Normal;

	/// <summary>How far the trace went.</summary>
	public float Distance;
}
