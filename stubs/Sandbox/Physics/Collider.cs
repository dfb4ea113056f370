// Stand-in for the game engine: colliders, the shapes that traces, triggers, Touching and resting bodies use.
// Only boxes and spheres have a shape; overlaps and traces are tested against their world transform.
namespace Sandbox;

public abstract class Collider : Component
{
	/// <summary>Small gap under which two shapes still count as touching (resting contacts).</summary>
	internal const float Skin = 0.05f;

	/// <summary>Colliders overlapping this one at the last fixed step, for enter/exit callbacks.</summary>
	internal readonly HashSet<Collider> contacts = new();

	/// <summary>A trigger calls ITriggerListener on its GameObject instead of blocking bodies and traces.</summary>
	[Property] public bool IsTrigger { get; set; }

	[Property] public bool Static { get; set; }

	/// <summary>The colliders that overlap or touch this one now (not those of its own GameObject).</summary>
	public IEnumerable<Collider> Touching =>
		on && Scene is not null ? Scene.colliders.Where( Overlaps ).ToList() : new List<Collider>();

	/// <summary>
	/// The point of the collider nearest to <paramref name="position"/>, the position itself when inside; the
	/// object's position for a collider without a shape.
	/// </summary>
	public virtual Vector3 FindClosestPoint( Vector3 position ) => WorldPosition;

	internal virtual bool HasShape => false;

	/// <summary>
	/// Where a segment from..to, swept with <paramref name="radius"/>, first touches the shape, as a fraction of
	/// its length; <paramref name="inside"/> when it starts overlapping the shape. Null on a miss.
	/// </summary>
	internal virtual float? Sweep( Vector3 from, Vector3 to, float radius, out Vector3 normal, out bool inside )
	{
		normal = default;
		inside = false;
		return null;
	}

	internal bool Overlaps( Collider other )
	{
		if ( other == this || other.GameObject == GameObject || !HasShape || !other.HasShape || destroyed || other.destroyed )
			return false;
		if ( this is SphereCollider || other is not SphereCollider )
			return OverlapsShape( other );
		return other.OverlapsShape( this );
	}

	/// <summary>This shape against the other: a sphere tests any shape, a box tests boxes.</summary>
	private protected virtual bool OverlapsShape( Collider other ) => false;

	protected internal override void OnEnabled() => Scene?.colliders.Add( this );

	protected internal override void OnDisabled()
	{
		Scene?.colliders.Remove( this );
		contacts.Clear();
	}
}

/// <summary>A box of size Scale around Center, in the GameObject's space.</summary>
public class BoxCollider : Collider
{
	[Property] public Vector3 Center { get; set; }
	[Property] public Vector3 Scale { get; set; } = new( 50f, 50f, 50f );

	internal override bool HasShape => true;

	private static readonly Vector3[] localAxes = { Vector3.Forward, Vector3.Left, Vector3.Up };

	/// <summary>The box in world space: its center, unit axes and half sizes along them.</summary>
	private (Vector3 Center, Vector3[] Axes, Vector3 Half) WorldBox()
	{
		var world = WorldTransform;
		var half = Scale * world.Scale * 0.5f;
		return (world.PointToWorld( Center ), localAxes.Select( a => world.Rotation * a ).ToArray(),
			new Vector3( MathF.Abs( half.x ), MathF.Abs( half.y ), MathF.Abs( half.z ) ));
	}

	internal override BBox? GetWorldBounds()
	{
		var (center, axes, half) = WorldBox();
		var extent = new Vector3(
			MathF.Abs( axes[0].x ) * half.x + MathF.Abs( axes[1].x ) * half.y + MathF.Abs( axes[2].x ) * half.z,
			MathF.Abs( axes[0].y ) * half.x + MathF.Abs( axes[1].y ) * half.y + MathF.Abs( axes[2].y ) * half.z,
			MathF.Abs( axes[0].z ) * half.x + MathF.Abs( axes[1].z ) * half.y + MathF.Abs( axes[2].z ) * half.z );
		return new BBox( center - extent, center + extent );
	}

	public override Vector3 FindClosestPoint( Vector3 position )
	{
		var world = WorldTransform;
		var local = world.PointToLocal( position );
		var min = Center - Scale * 0.5f;
		var max = Center + Scale * 0.5f;
		var clamped = new Vector3(
			Math.Clamp( local.x, MathF.Min( min.x, max.x ), MathF.Max( min.x, max.x ) ),
			Math.Clamp( local.y, MathF.Min( min.y, max.y ), MathF.Max( min.y, max.y ) ),
			Math.Clamp( local.z, MathF.Min( min.z, max.z ), MathF.Max( min.z, max.z ) ) );
		return world.PointToWorld( clamped );
	}

	/// <summary>Slab test in the box's own space, the box grown by the radius.</summary>
	internal override float? Sweep( Vector3 from, Vector3 to, float radius, out Vector3 normal, out bool inside )
	{
		normal = default;
		inside = false;
		var world = WorldTransform;
		var a = world.PointToLocal( from );
		var d = world.PointToLocal( to ) - a;
		var grow = new Vector3( radius / MathF.Abs( world.Scale.x ), radius / MathF.Abs( world.Scale.y ), radius / MathF.Abs( world.Scale.z ) );
		var half = new Vector3( MathF.Abs( Scale.x ), MathF.Abs( Scale.y ), MathF.Abs( Scale.z ) ) * 0.5f + grow;
		float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
		var axis = 0;
		var sign = 0f;
		for ( var i = 0; i < 3; i++ )
		{
			float start = Get( a, i ) - Get( Center, i ), step = Get( d, i ), h = Get( half, i );
			if ( MathF.Abs( step ) < 1e-8f )
			{
				if ( MathF.Abs( start ) > h )
					return null;
				continue;
			}
			var t1 = (-h - start) / step;
			var t2 = (h - start) / step;
			if ( t1 > t2 )
				(t1, t2) = (t2, t1);
			if ( t1 > enter )
			{
				enter = t1;
				axis = i;
				sign = step > 0 ? -1f : 1f;
			}
			exit = MathF.Min( exit, t2 );
		}
		if ( enter > exit || exit < 0f || enter > 1f )
			return null;
		if ( enter <= 0f || float.IsNegativeInfinity( enter ) )
		{
			inside = true;
			return 0f;
		}
		var localNormal = axis == 0 ? new Vector3( sign, 0, 0 ) : axis == 1 ? new Vector3( 0, sign, 0 ) : new Vector3( 0, 0, sign );
		normal = (world.Rotation * (localNormal / world.Scale)).Normal;
		return enter;
	}

	/// <summary>Box against box: separating axis test of the two oriented boxes.</summary>
	private protected override bool OverlapsShape( Collider other )
	{
		if ( other is not BoxCollider box )
			return false;
		var (ca, axesA, ha) = WorldBox();
		var (cb, axesB, hb) = box.WorldBox();
		var offset = cb - ca;
		var tests = axesA.Concat( axesB ).Concat( axesA.SelectMany( x => axesB.Select( y => Vector3.Cross( x, y ) ) ) );
		foreach ( var test in tests )
		{
			if ( test.LengthSquared < 1e-6f )
				continue;
			var n = test.Normal;
			var ra = ha.x * MathF.Abs( Vector3.Dot( axesA[0], n ) ) + ha.y * MathF.Abs( Vector3.Dot( axesA[1], n ) ) + ha.z * MathF.Abs( Vector3.Dot( axesA[2], n ) );
			var rb = hb.x * MathF.Abs( Vector3.Dot( axesB[0], n ) ) + hb.y * MathF.Abs( Vector3.Dot( axesB[1], n ) ) + hb.z * MathF.Abs( Vector3.Dot( axesB[2], n ) );
			if ( MathF.Abs( Vector3.Dot( offset, n ) ) > ra + rb + Skin )
				return false;
		}
		return true;
	}

	private static float Get( Vector3 v, int i ) => i == 0 ? v.x : i == 1 ? v.y : v.z;
}

/// <summary>A sphere of Radius around Center, in the GameObject's space (scaled by its largest scale).</summary>
public class SphereCollider : Collider
{
	[Property] public Vector3 Center { get; set; }
	[Property] public float Radius { get; set; } = 10f;

	internal override bool HasShape => true;

	private (Vector3 Center, float Radius) WorldSphere()
	{
		var world = WorldTransform;
		var scale = MathF.Max( MathF.Abs( world.Scale.x ), MathF.Max( MathF.Abs( world.Scale.y ), MathF.Abs( world.Scale.z ) ) );
		return (world.PointToWorld( Center ), Radius * scale);
	}

	internal override BBox? GetWorldBounds()
	{
		var (center, radius) = WorldSphere();
		return new BBox( center - radius, center + radius );
	}

	public override Vector3 FindClosestPoint( Vector3 position )
	{
		var (center, radius) = WorldSphere();
		var offset = position - center;
		return offset.Length <= radius ? position : center + offset.Normal * radius;
	}

	internal override float? Sweep( Vector3 from, Vector3 to, float radius, out Vector3 normal, out bool inside )
	{
		var (center, r) = WorldSphere();
		r += radius;
		normal = default;
		var m = from - center;
		inside = m.LengthSquared <= r * r;
		if ( inside )
			return 0f;
		var d = to - from;
		var a = Vector3.Dot( d, d );
		var b = Vector3.Dot( m, d );
		var disc = b * b - a * (m.LengthSquared - r * r);
		if ( a < 1e-12f || disc < 0f )
			return null;
		var t = (-b - MathF.Sqrt( disc )) / a;
		if ( t < 0f || t > 1f )
			return null;
		normal = (from + d * t - center).Normal;
		return t;
	}

	private protected override bool OverlapsShape( Collider other )
	{
		var (center, radius) = WorldSphere();
		return (other.FindClosestPoint( center ) - center).Length <= radius + Skin;
	}
}

/// <summary>A collider shaped like a model; models hold no mesh here, so it has no shape and is never touched or hit.</summary>
public class ModelCollider : Collider
{
	[Property] public Model Model { get; set; }
}
