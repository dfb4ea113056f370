// Stand-in for the game engine: a small deterministic 2D noise field of our own
// (seeded gradient noise summed over octaves), sampled in 0..1.
using System;

namespace Sandbox.Utility;

public interface INoiseField
{
	float Sample( float x, float y );
}

public static class Noise
{
	public record struct FractalParameters( int Seed, float Frequency, int Octaves, float Gain, float Lacunarity );

	/// <summary>
	/// The field is gradient noise rather than simplex noise, so a given seed and set of parameters
	/// yields different values from the engine's field.
	/// </summary>
	public static INoiseField SimplexField( in FractalParameters parameters ) => new GradientField( parameters );

	private sealed class GradientField : INoiseField
	{
		private readonly FractalParameters parameters;

		public GradientField( FractalParameters parameters )
		{
			this.parameters = parameters;
		}

		public float Sample( float x, float y )
		{
			float sum = 0, amplitude = 1, total = 0, frequency = parameters.Frequency;
			var octaves = Math.Max( 1, parameters.Octaves );
			for ( var i = 0; i < octaves; i++ )
			{
				sum += Gradient( x * frequency, y * frequency, parameters.Seed + i * 1013 ) * amplitude;
				total += amplitude;
				amplitude *= parameters.Gain;
				frequency *= parameters.Lacunarity;
			}
			// Gradient noise lies within about -0.71..0.71; map it to 0..1.
			var value = total > 0 ? sum / total : 0;
			return Math.Clamp( value / 1.42f + 0.5f, 0f, 1f );
		}

		private static float Gradient( float x, float y, int seed )
		{
			var x0 = (int)MathF.Floor( x );
			var y0 = (int)MathF.Floor( y );
			var fx = x - x0;
			var fy = y - y0;
			var u = fx * fx * fx * (fx * (fx * 6 - 15) + 10);
			var v = fy * fy * fy * (fy * (fy * 6 - 15) + 10);
			var a = Corner( x0, y0, fx, fy, seed );
			var b = Corner( x0 + 1, y0, fx - 1, fy, seed );
			var c = Corner( x0, y0 + 1, fx, fy - 1, seed );
			var d = Corner( x0 + 1, y0 + 1, fx - 1, fy - 1, seed );
			return a + (b - a) * u + (c - a) * v + (a - b - c + d) * u * v;
		}

		private static float Corner( int cx, int cy, float dx, float dy, int seed )
		{
			var h = (uint)seed * 0x9E3779B1u ^ (uint)cx * 0x85EBCA77u ^ (uint)cy * 0xC2B2AE3Du;
			h ^= h >> 15;
			h *= 0x2C1B3C6Du;
			h ^= h >> 12;
			var angle = (h & 0xFFFF) / 65536f * MathF.PI * 2f;
			return MathF.Cos( angle ) * dx + MathF.Sin( angle ) * dy;
		}
	}
}
