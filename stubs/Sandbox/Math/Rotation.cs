// Stand-in for the game engine: a rotation held as a unit quaternion.
// Engine axes: X forward, Y left, Z up. Yaw turns around +Z (Forward toward Left), pitch around +Y
// (positive pitch turns Forward down), roll around +X. a * b applies b first, then a.
using System;

public struct Rotation
{
	public float x;
	public float y;
	public float z;
	public float w;

	public Rotation( float x, float y, float z, float w )
	{
		this.x = x;
		this.y = y;
		this.z = z;
		this.w = w;
	}

	public static readonly Rotation Identity = new( 0, 0, 0, 1 );

	public readonly Vector3 Forward => this * Vector3.Forward;
	public readonly Vector3 Backward => -Forward;
	public readonly Vector3 Left => this * Vector3.Left;
	public readonly Vector3 Right => -Left;
	public readonly Vector3 Up => this * Vector3.Up;

	internal readonly Rotation Conjugate => new( -x, -y, -z, w );

	/// <summary>Rotation of <paramref name="degrees"/> around <paramref name="axis"/> (right-handed).</summary>
	public static Rotation FromAxis( Vector3 axis, float degrees )
	{
		var n = axis.Normal;
		var half = degrees * (MathF.PI / 180f) * 0.5f;
		var s = MathF.Sin( half );
		return new Rotation( n.x * s, n.y * s, n.z * s, MathF.Cos( half ) );
	}

	public static Rotation FromYaw( float yaw ) => FromAxis( Vector3.Up, yaw );

	/// <summary>Yaw around Z, then pitch around the turned Y, then roll around the turned X.</summary>
	public static Rotation From( float pitch, float yaw, float roll ) =>
		FromAxis( Vector3.Up, yaw ) * FromAxis( Vector3.Left, pitch ) * FromAxis( Vector3.Forward, roll );

	public static Rotation From( Angles angles ) => From( angles.pitch, angles.yaw, angles.roll );

	public readonly Angles Angles()
	{
		const float toDegrees = 180f / MathF.PI;
		var sinPitch = Math.Clamp( 2f * (w * y - z * x), -1f, 1f );
		var pitch = MathF.Asin( sinPitch );
		var yaw = MathF.Atan2( 2f * (w * z + x * y), 1f - 2f * (y * y + z * z) );
		var roll = MathF.Atan2( 2f * (w * x + y * z), 1f - 2f * (x * x + y * y) );
		return new Angles( pitch * toDegrees, yaw * toDegrees, roll * toDegrees );
	}

	public static Rotation LookAt( Vector3 forward ) => LookAt( forward, Vector3.Up );

	/// <summary>Rotation whose Forward is <paramref name="forward"/> and whose Up leans toward <paramref name="up"/>.</summary>
	public static Rotation LookAt( Vector3 forward, Vector3 up )
	{
		var f = forward.Normal;
		if ( f.LengthSquared < 1e-12f )
			return Identity;

		var l = Vector3.Cross( up, f );
		if ( l.LengthSquared < 1e-12f )
			l = Vector3.Cross( MathF.Abs( f.z ) < 0.99f ? Vector3.Up : Vector3.Forward, f );
		l = l.Normal;
		var u = Vector3.Cross( f, l );

		// Columns of the rotation matrix: X -> f, Y -> l, Z -> u.
		float m00 = f.x, m10 = f.y, m20 = f.z;
		float m01 = l.x, m11 = l.y, m21 = l.z;
		float m02 = u.x, m12 = u.y, m22 = u.z;
		var trace = m00 + m11 + m22;
		Rotation q;
		if ( trace > 0 )
		{
			var s = MathF.Sqrt( trace + 1f ) * 2f;
			q = new Rotation( (m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s );
		}
		else if ( m00 > m11 && m00 > m22 )
		{
			var s = MathF.Sqrt( 1f + m00 - m11 - m22 ) * 2f;
			q = new Rotation( 0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s );
		}
		else if ( m11 > m22 )
		{
			var s = MathF.Sqrt( 1f + m11 - m00 - m22 ) * 2f;
			q = new Rotation( (m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s );
		}
		else
		{
			var s = MathF.Sqrt( 1f + m22 - m00 - m11 ) * 2f;
			q = new Rotation( (m02 + m20) / s, (m12 + m21) / s, 0.25f * s, (m10 - m01) / s );
		}
		return q.Normalized();
	}

	/// <summary>Normalized linear blend along the shorter arc.</summary>
	public static Rotation Lerp( Rotation a, Rotation b, float frac, bool clamp = true )
	{
		if ( clamp )
			frac = Math.Clamp( frac, 0f, 1f );
		if ( Dot( a, b ) < 0 )
			b = new Rotation( -b.x, -b.y, -b.z, -b.w );
		return new Rotation(
			a.x + (b.x - a.x) * frac,
			a.y + (b.y - a.y) * frac,
			a.z + (b.z - a.z) * frac,
			a.w + (b.w - a.w) * frac ).Normalized();
	}

	/// <summary>Spherical blend along the shorter arc (constant angular speed).</summary>
	public static Rotation Slerp( Rotation a, Rotation b, float amount, bool clamp = true )
	{
		if ( clamp )
			amount = Math.Clamp( amount, 0f, 1f );
		var dot = Dot( a, b );
		if ( dot < 0 )
		{
			b = new Rotation( -b.x, -b.y, -b.z, -b.w );
			dot = -dot;
		}
		if ( dot > 0.9995f )
			return Lerp( a, b, amount, false );

		var theta = MathF.Acos( Math.Clamp( dot, -1f, 1f ) );
		var sinTheta = MathF.Sin( theta );
		var wa = MathF.Sin( (1f - amount) * theta ) / sinTheta;
		var wb = MathF.Sin( amount * theta ) / sinTheta;
		return new Rotation( a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb, a.w * wa + b.w * wb );
	}

	private static float Dot( Rotation a, Rotation b ) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;

	private readonly Rotation Normalized()
	{
		var length = MathF.Sqrt( x * x + y * y + z * z + w * w );
		return length > 0 ? new Rotation( x / length, y / length, z / length, w / length ) : Identity;
	}

	public static Rotation operator *( Rotation a, Rotation b ) => new(
		a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
		a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
		a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
		a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z );

	public static Vector3 operator *( Rotation r, Vector3 v )
	{
		var q = new Vector3( r.x, r.y, r.z );
		var t = Vector3.Cross( q, v ) * 2f;
		return v + t * r.w + Vector3.Cross( q, t );
	}
}
