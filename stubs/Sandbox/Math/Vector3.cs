// Stand-in for the game engine: a 3D vector (engine axes: X forward, Y left, Z up).
using System;

public struct Vector3 : IEquatable<Vector3>
{
	public float x;
	public float y;
	public float z;

	public Vector3( float x, float y, float z )
	{
		this.x = x;
		this.y = y;
		this.z = z;
	}

	public static readonly Vector3 Zero = new( 0, 0, 0 );
	public static readonly Vector3 One = new( 1, 1, 1 );
	public static readonly Vector3 Forward = new( 1, 0, 0 );
	public static readonly Vector3 Left = new( 0, 1, 0 );
	public static readonly Vector3 Right = new( 0, -1, 0 );
	public static readonly Vector3 Up = new( 0, 0, 1 );
	public static readonly Vector3 Down = new( 0, 0, -1 );

	public readonly float Length => MathF.Sqrt( LengthSquared );
	public readonly float LengthSquared => x * x + y * y + z * z;

	public readonly Vector3 Normal
	{
		get
		{
			var length = Length;
			return length > 0 ? this / length : Zero;
		}
	}

	public readonly bool IsNearlyZero( float tolerance = 0.0001f ) =>
		MathF.Abs( x ) <= tolerance && MathF.Abs( y ) <= tolerance && MathF.Abs( z ) <= tolerance;

	public readonly Vector3 WithZ( float value ) => new( x, y, value );

	public readonly float DistanceSquared( Vector3 other ) => (this - other).LengthSquared;

	public readonly Vector3 ClampLength( float maxLength )
	{
		var lengthSquared = LengthSquared;
		if ( lengthSquared <= maxLength * maxLength || lengthSquared <= 0 )
			return this;
		return this * (maxLength / MathF.Sqrt( lengthSquared ));
	}

	public static float Dot( Vector3 a, Vector3 b ) => a.x * b.x + a.y * b.y + a.z * b.z;

	public static Vector3 Cross( Vector3 a, Vector3 b ) =>
		new( a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x );

	public static Vector3 Lerp( Vector3 a, Vector3 b, float t, bool clamp = true )
	{
		if ( clamp )
			t = Math.Clamp( t, 0f, 1f );
		return a + (b - a) * t;
	}

	public static Vector3 operator +( Vector3 a, Vector3 b ) => new( a.x + b.x, a.y + b.y, a.z + b.z );
	public static Vector3 operator -( Vector3 a, Vector3 b ) => new( a.x - b.x, a.y - b.y, a.z - b.z );
	public static Vector3 operator -( Vector3 a ) => new( -a.x, -a.y, -a.z );
	public static Vector3 operator *( Vector3 a, float f ) => new( a.x * f, a.y * f, a.z * f );
	public static Vector3 operator *( Vector3 a, Vector3 b ) => new( a.x * b.x, a.y * b.y, a.z * b.z );
	public static Vector3 operator /( Vector3 a, float f ) => new( a.x / f, a.y / f, a.z / f );
	public static Vector3 operator /( Vector3 a, Vector3 b ) => new( a.x / b.x, a.y / b.y, a.z / b.z );

	public static bool operator ==( Vector3 a, Vector3 b ) => a.Equals( b );
	public static bool operator !=( Vector3 a, Vector3 b ) => !a.Equals( b );

	public static implicit operator Vector3( float f ) => new( f, f, f );
	public static implicit operator Vector3( Vector2 v ) => new( v.x, v.y, 0 );

	public readonly bool Equals( Vector3 other ) => x == other.x && y == other.y && z == other.z;
	public override readonly bool Equals( object obj ) => obj is Vector3 other && Equals( other );
	public override readonly int GetHashCode() => HashCode.Combine( x, y, z );
	public override readonly string ToString() => $"{x:0.###},{y:0.###},{z:0.###}";
}
