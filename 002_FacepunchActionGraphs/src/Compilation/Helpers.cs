using System.Diagnostics.CodeAnalysis;

namespace Facepunch.ActionGraphs.Compilation;

internal static class Helpers
{
	/// <summary>
	/// Throws if <paramref name="condition"/> is false.
	/// </summary>
	public static void Assert( [DoesNotReturnIf( false )] bool condition, string? message = null )
	{
		if ( !condition )
			throw new InvalidOperationException( message ?? "Assertion failed." );
	}
}
