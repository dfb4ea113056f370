// Stand-in for the game engine: a type as TypeLibrary describes it.
namespace Sandbox;

public sealed class TypeDescription
{
	internal TypeDescription( Type type ) => TargetType = type;

	public Type TargetType { get; }
	public string Name => TargetType.Name;
	public bool IsAbstract => TargetType.IsAbstract;
}
