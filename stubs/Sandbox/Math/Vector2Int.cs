// Stand-in for the game engine: an integer 2D vector with value equality (used as a dictionary key).
using System;

public struct Vector2Int : IEquatable<Vector2Int>
{
	public int x;
	public int y;

	public Vector2Int( int x, int y )
	{
		this.x = x;
		this.y = y;
	}

	public readonly bool Equals( Vector2Int other ) => x == other.x && y == other.y;
	public override readonly bool Equals( object obj ) => obj is Vector2Int other && Equals( other );
	public override readonly int GetHashCode() => HashCode.Combine( x, y );
}
