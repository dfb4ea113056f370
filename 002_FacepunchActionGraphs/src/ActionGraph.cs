using System.Reflection;
using Facepunch.ActionGraphs.Compilation;

namespace Facepunch.ActionGraphs;

/// <summary>
/// A graph of nodes linked by their inputs and outputs, with variables and its own inputs and outputs.
/// </summary>
/// <remarks>
/// Each part lives in its own file: ActionGraph.cs (the graph model), ActionGraph.Validation.cs,
/// ActionGraph.Serialization.cs, ActionGraph.Compilation.cs and ActionGraph.SubGraph.cs.
/// Members still throwing <see cref="NotImplementedException"/> are moved to their part's file when implemented.
/// </remarks>
public partial class ActionGraph : IMessageContext, INodeContainer
{
	//
	// Graph model
	//

	public NodeLibrary NodeLibrary => throw new NotImplementedException();

	/// <summary>
	/// Identifies this graph, and its copies, across serialization.
	/// </summary>
	public Guid Guid => throw new NotImplementedException();

	/// <summary>
	/// Incremented by each change, to tell newer copies of a graph from older ones.
	/// </summary>
	public int ChangeId => throw new NotImplementedException();

	public DisplayInfo DisplayInfo => throw new NotImplementedException();

	/// <summary>
	/// <see cref="NodeKind.Action"/> if the graph has a primary input signal, otherwise <see cref="NodeKind.Expression"/>.
	/// </summary>
	public NodeKind Kind => throw new NotImplementedException();

	public IReadOnlyDictionary<string, InputDefinition> Inputs => throw new NotImplementedException();
	public IReadOnlyDictionary<string, OutputDefinition> Outputs => throw new NotImplementedException();

	/// <summary>
	/// The output of the input node for the graph input marked as target, if any.
	/// </summary>
	public Node.Output? TargetOutput => throw new NotImplementedException();

	public IReadOnlyDictionary<int, Node> Nodes => throw new NotImplementedException();
	public IReadOnlyDictionary<string, Variable> Variables => throw new NotImplementedException();

	/// <summary>
	/// Node properties whose values can't be cached, which become extra inputs of the compiled graph.
	/// </summary>
	public IEnumerable<Node.Property> ExposedProperties => throw new NotImplementedException();

	public Node InputNode => throw new NotImplementedException();
	public IEnumerable<Node> OutputNodes => throw new NotImplementedException();
	public Node? PrimaryOutputNode => throw new NotImplementedException();

	internal bool IsDeserializing => throw new NotImplementedException();

	public string StackTraceIdentifier => throw new NotImplementedException();

	ActionGraph IMessageContext.ActionGraph => this;
	IMessageContext? IMessageContext.Parent => null;

	public Node AddNode( NodeDefinition definition ) => AddNode( definition, null );

	public Node AddNode( NodeDefinition definition, Node? parent )
	{
		throw new NotImplementedException();
	}

	internal void RemoveNode( Node node )
	{
		throw new NotImplementedException();
	}

	internal void MarkDirty( Node node )
	{
		throw new NotImplementedException();
	}

	internal void UpdateVariableName( Variable variable, string oldName )
	{
		throw new NotImplementedException();
	}

	internal void RemoveVariable( Variable variable )
	{
		throw new NotImplementedException();
	}

	/// <summary>
	/// Links <paramref name="target"/> to <paramref name="source"/>, replacing its link (or its link at <paramref name="index"/>).
	/// </summary>
	public Link? SetLink( Node.Input target, ILinkSource source, int? index = null )
	{
		throw new NotImplementedException();
	}

	public Link? InsertLink( Node.Input target, ILinkSource source, int index )
	{
		throw new NotImplementedException();
	}

	public IReadOnlyList<Link> SetLinks( Node.Input target, IEnumerable<ILinkSource> sources )
	{
		throw new NotImplementedException();
	}

	public void RemoveLink( Link link )
	{
		throw new NotImplementedException();
	}

	//
	// Validation
	//

	/// <summary>
	/// Throws if the graph has validation errors.
	/// </summary>
	public void AssertNoErrors()
	{
		throw new NotImplementedException();
	}

	//
	// Serialization
	//

	/// <summary>
	/// Options of the serialization in progress on this thread, <see cref="SerializationOptions.Empty"/> outside of one.
	/// </summary>
	public static SerializationOptions SerializationOptions => throw new NotImplementedException();

	//
	// Compilation
	//

	internal static MethodInfo VoidTaskExceptionWrapperMethod => throw new NotImplementedException();

	internal void RegisterDelegate( IActionGraphDelegate graphDelegate )
	{
		throw new NotImplementedException();
	}

	internal CompiledActionGraph<T> Compile<T>()
		where T : Delegate
	{
		throw new NotImplementedException();
	}

	internal string GetLambdaName( string? suffix = null )
	{
		throw new NotImplementedException();
	}

	public Task<IReadOnlyDictionary<string, object?>> InvokeAsync( IReadOnlyDictionary<string, object?> inputs,
		IReadOnlyDictionary<string, OutputDelegate> outputs )
	{
		throw new NotImplementedException();
	}

	public IReadOnlyDictionary<string, object?> Evaluate( IReadOnlyDictionary<string, object?> inputs )
	{
		throw new NotImplementedException();
	}

	//
	// Sub-graphs
	//

	/// <summary>
	/// Moves <paramref name="nodes"/> into a new graph, replacing them with the node <paramref name="createNode"/> returns.
	/// Returns <see langword="null"/> if that isn't possible.
	/// </summary>
	public Task<CreateSubGraphResult?> CreateSubGraphAsync( IEnumerable<Node> nodes, JsonSerializerOptions jsonOptions,
		CreateSubGraphNodeDelegate createNode )
	{
		throw new NotImplementedException();
	}
}
