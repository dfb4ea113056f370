// Stand-in for the game engine: objects that can stop being valid (destroyed), with a null-safe check.
namespace Sandbox;

public interface IValid
{
	bool IsValid { get; }
}

public static class SandboxExtensions
{
	/// <summary>False for null as well as for a destroyed object.</summary>
	public static bool IsValid( this IValid obj ) => obj is not null && obj.IsValid;
}
