// Stand-in for the game engine: small float helpers (Clamp also reads as value.Clamp( min, max )).
using System;

namespace Sandbox;

public static class MathX
{
	public static float Clamp( this float value, float min, float max ) => value < min ? min : value > max ? max : value;

	public static float Lerp( float from, float to, float frac, bool clamp = true )
	{
		if ( clamp )
			frac = Clamp( frac, 0f, 1f );
		return from + (to - from) * frac;
	}

	public static bool AlmostEqual( float value, float b, float within = 0.0001f ) => MathF.Abs( value - b ) <= within;

	public static float DegreeToRadian( float degrees ) => degrees * (MathF.PI / 180f);
}
