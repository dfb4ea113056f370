namespace Facepunch.ActionGraphs.Versions;

/// <summary>
/// Models of the first format, read by <see cref="Version2"/>.
/// </summary>
internal static class Version1
{
	public record VariableModel( int Id, string Name );
}
