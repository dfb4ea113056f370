using System.Collections.Immutable;
using System.Linq.Expressions;
using System.Reflection;
using Facepunch.ActionGraphs.Compilation;

namespace Facepunch.ActionGraphs;

/// <summary>
/// A definition of a node available to graphs that uses a given library.
/// </summary>
public abstract class NodeDefinition
{
	/// <summary>
	/// A library of all available node types.
	/// </summary>
	public NodeLibrary NodeLibrary { get; }

	/// <summary>
	/// Unique identifier for this node.
	/// </summary>
	public string Identifier { get; }

	/// <summary>
	/// Information describing how this node should be presented to the user.
	/// </summary>
	public abstract DisplayInfo DisplayInfo { get; }

	/// <summary>
	/// All attributes available for this node.
	/// </summary>
	public virtual IReadOnlyCollection<Attribute> Attributes => GetType().GetCustomAttributes().ToArray();

	/// <summary>
	/// Is this node marked as obsolete (<see cref="ObsoleteAttribute"/>)?
	/// </summary>
	public bool IsObsolete => Attributes.OfType<ObsoleteAttribute>().Any();

	/// <summary>
	/// Create a node binding for this node, considering the given surface.
	/// </summary>
	public NodeBinding Bind( BindingSurface surface ) => OnBind( surface );

	/// <summary>
	/// Build an expression using a given builder
	/// </summary>
	internal Expression BuildExpression( INodeExpressionBuilder builder ) => OnBuildExpression( builder );

	public override string ToString()
	{
		return Identifier;
	}

	internal void DefaultBindingsInvalidated()
	{
		OnDefaultBindingsInvalidated();
	}

	protected virtual void OnDefaultBindingsInvalidated()
	{
	}
	
	internal void ClearReflectionCache()
	{
		OnClearReflectionCache();
	}
	
	protected virtual void OnClearReflectionCache()
	{
	}

	/// <summary>
	/// Create a new node binding for this node considering the given surface.
	/// </summary>
	protected abstract NodeBinding OnBind( BindingSurface surface );

	/// <summary>
	/// Create a new expression for this node using the given builder.
	/// </summary>
	protected abstract Expression OnBuildExpression( INodeExpressionBuilder builder );

	protected NodeDefinition( NodeLibrary nodeLibrary, string identifier )
	{
		NodeLibrary = nodeLibrary;
		Identifier = identifier;
	}
}
