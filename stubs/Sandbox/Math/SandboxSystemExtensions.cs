// Stand-in for the game engine: helpers on System.Random.
using System;

public static class SandboxSystemExtensions
{
	/// <summary>A whole number from <paramref name="min"/> to <paramref name="max"/>, both included.</summary>
	public static int Int( this Random random, int min, int max ) => random.Next( min, max + 1 );

	/// <summary>A number from <paramref name="min"/> to <paramref name="max"/>.</summary>
	public static float Float( this Random random, float min, float max ) => min + (max - min) * random.NextSingle();
}
