// Stand-in for the game engine: a 2D vector (screen pixels, or X/Y of the world plane).
using System;

public struct Vector2 : IEquatable<Vector2>
{
	public float x;
	public float y;

	public Vector2( float x, float y )
	{
		this.x = x;
		this.y = y;
	}

	public static readonly Vector2 Zero = new( 0, 0 );

	public readonly float Length => MathF.Sqrt( LengthSquared );
	public readonly float LengthSquared => x * x + y * y;

	public readonly Vector2 Normal
	{
		get
		{
			var length = Length;
			return length > 0 ? this / length : Zero;
		}
	}

	public readonly bool IsNearlyZero( float tolerance = 0.0001f ) =>
		MathF.Abs( x ) <= tolerance && MathF.Abs( y ) <= tolerance;

	public static Vector2 operator -( Vector2 a, Vector2 b ) => new( a.x - b.x, a.y - b.y );
	public static Vector2 operator /( Vector2 a, float f ) => new( a.x / f, a.y / f );

	public static bool operator ==( Vector2 a, Vector2 b ) => a.Equals( b );
	public static bool operator !=( Vector2 a, Vector2 b ) => !a.Equals( b );

	public static implicit operator Vector2( float f ) => new( f, f );
	public static implicit operator Vector2( Vector3 v ) => new( v.x, v.y );

	public readonly bool Equals( Vector2 other ) => x == other.x && y == other.y;
	public override readonly bool Equals( object obj ) => obj is Vector2 other && Equals( other );
	public override readonly int GetHashCode() => HashCode.Combine( x, y );
}
