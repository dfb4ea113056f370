using System;

namespace Facepunch.ActionGraphs.Nodes;

/// <summary>
/// Provides dynamically typed nodes for maths.
/// </summary>
public static class Math
{
	/// <summary>
	/// Returns the absolute value of a number.
	/// </summary>
	[Node( "math.abs" ), Pure]
	[Description( "Returns the absolute value of a number." )]
	[Group( "Math" ), Icon( "straighten" )]
	public static int Abs( int x ) => global::System.Math.Abs( x );

	/// <inheritdoc cref="Abs(int)"/>
	[Node( "math.abs" ), Pure]
	[Description("Returns the absolute value of a number.")]
	[Group( "Math" ), Icon( "straighten" )]
	public static float Abs( float x ) => global::System.Math.Abs( x );

	/// <inheritdoc cref="Abs(int)"/>
	[Node( "math.abs" ), Pure]
	[Description( "Returns the absolute value of a number." )]
	[Group( "Math" ), Icon( "straighten" )]
	public static double Abs( double x ) => global::System.Math.Abs( x );

	/// <summary>
	/// Returns an integer that indicates the sign of a number.
	/// </summary>
	[Node( "math.sign" ), Pure]
	[Description("Returns an integer that indicates the sign of a number.")]
	[Group( "Math" ), Icon( "exposure" )]
	public static int Sign( int x ) => global::System.Math.Sign( x );

	/// <inheritdoc cref="Sign(int)"/>
	[Node( "math.sign" ), Pure]
	[Description( "Returns an integer that indicates the sign of a number." )]
	[Group( "Math" ), Icon( "exposure" )]
	public static int Sign( float x ) => global::System.Math.Sign( x );

	/// <inheritdoc cref="Sign(int)"/>
	[Node( "math.sign" ), Pure]
	[Description( "Returns an integer that indicates the sign of a number." )]
	[Group( "Math" ), Icon( "exposure" )]
	public static int Sign( double x ) => global::System.Math.Sign( x );

	/// <summary>
	/// Returns the square root of a specified number.
	/// </summary>
	[Node( "math.sqrt" ), Pure]
	[Description( "Returns the square root of a specified number." )]
	[Group( "Math" ), Icon( "√" )]
	public static float Sqrt( [Description( "An angle, measured in radians." )] float x ) => MathF.Sqrt( x );

	/// <summary>
	/// Returns the sine of the specified angle.
	/// </summary>
	[Node( "math.sin" ), Pure]
	[Description( "Returns the sine of the specified angle." )]
	[Group( "Math" ), Icon( "θ" )]
	public static float Sin( [Description( "An angle, measured in radians." )] float x ) => MathF.Sin( x );

	/// <summary>
	/// Returns the cosine of the specified angle.
	/// </summary>
	[Node( "math.cos" ), Pure]
	[Description( "Returns the cosine of the specified angle." )]
	[Group( "Math" ), Icon( "θ" )]
	public static float Cos( [Description( "An angle, measured in radians." )] float x ) => MathF.Cos( x );

	/// <summary>
	/// Returns the tangent of the specified angle.
	/// </summary>
	[Node( "math.tan" ), Pure]
	[Description( "Returns the tangent of the specified angle." )]
	[Group( "Math" ), Icon( "θ" )]
	public static float Tan( [Description( "An angle, measured in radians." )] float x ) => MathF.Tan( x );

	/// <summary>
	/// Returns the angle whose tangent is the specified number.
	/// </summary>
	[Node( "math.atan" ), Pure]
	[Description( "Returns the angle whose tangent is the specified number." )]
	[Group( "Math" ), Icon( "θ" )]
	public static float Atan( [Description( "A number representing a tangent." )] float x ) => MathF.Atan( x );

	/// <summary>
	/// Returns the angle whose tangent is the quotient of two specified numbers.
	/// </summary>
	[Node( "math.atan2" ), Pure]
	[Description( "Returns the angle whose tangent is the quotient of two specified numbers.")]
	[Group( "Math" ), Icon( "θ" )]
	public static float Atan2( [Description( "The y coordinate of a point." )] float y,
		[Description( "The x coordinate of a point." )] float x ) => MathF.Atan2( y, x );

	/// <summary>
	/// Returns the larger of two comparable values.
	/// </summary>
	[Node( "math.max" ), Pure]
	[Description( "Returns the larger of two comparable values." )]
	[Group( "Math" ), Icon( "unfold_more" )]
	public static T Max<T>( T a, T b ) where T : IComparable<T>
	{
		return a.CompareTo( b ) >= 0 ? a : b;
	}

	/// <summary>
	/// Returns the smaller of two comparable values.
	/// </summary>
	[Node( "math.min" ), Pure]
	[Description( "Returns the smaller of two comparable values." )]
	[Group( "Math" ), Icon( "unfold_less" )]
	public static T Min<T>( T a, T b ) where T : IComparable<T>
	{
		return a.CompareTo( b ) <= 0 ? a : b;
	}

	/// <summary>
	/// Clamps the given value between two bounds.
	/// </summary>
	[Node( "math.clamp" ), Pure]
	[Description( "Clamps the given value between two bounds." )]
	[Group( "Math" ), Icon( "stop" )]
	public static T Clamp<T>( T value, T min, T max ) where T : IComparable<T>
	{
		return value.CompareTo( min ) <= 0 ? min : (value.CompareTo( max ) >= 0 ? max : value);
	}
}
