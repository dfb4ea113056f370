// Stand-in for the game engine: the subscriber interfaces; Component.IUpdateSubscriber etc. derive from these.
namespace Sandbox.Internal;

public interface IUpdateSubscriber { }

public interface IFixedUpdateSubscriber { }

public interface IPreRenderSubscriber { }

/// <summary>Trigger callbacks; their default-bodied members OnTriggerEnter/OnTriggerExit(Collider) come with the colliders.</summary>
public partial interface ITriggerListener { }

[AttributeUsage( AttributeTargets.All )]
public sealed class SourceLocationAttribute : Attribute
{
	public SourceLocationAttribute( string path, int line = 0 )
	{
		Path = path;
		Line = line;
	}

	public string Path { get; }
	public int Line { get; }
}
