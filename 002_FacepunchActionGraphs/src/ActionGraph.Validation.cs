using System.Reflection;

namespace Facepunch.ActionGraphs;

public partial class ActionGraph
{
	//
	// Validation
	//

	private IReadOnlyList<ValidationMessage>? _messages;

	/// <summary>
	/// Errors and warnings of this graph. The graph is validated again when it changed since the last time,
	/// which also updates the order (<see cref="Node.SortedIndex"/>) and async state the compiler uses.
	/// </summary>
	public IReadOnlyList<ValidationMessage> Messages
	{
		get
		{
			if ( _messages is not null )
				return _messages;

			var messages = new List<ValidationMessage>();
			var changeId = ChangeId;

			Edit( () => Validate( messages ) );

			// Kept until the next change, unless rebinding while validating already changed the graph.
			if ( ChangeId == changeId )
			{
				_messages = messages;
				_invalidateCompiled.Add( () => _messages = null );
			}

			return messages;
		}
	}

	/// <summary>
	/// Does any of the <see cref="Messages"/> count as an error?
	/// </summary>
	public bool HasErrors => Messages.Any( x => x.IsError );

	/// <summary>
	/// Throws if the graph has validation errors.
	/// </summary>
	public void AssertNoErrors()
	{
		var errors = Messages.Where( x => x.IsError ).ToArray();

		if ( errors.Length > 0 )
			throw new Exception( $"Action graph has errors:{Environment.NewLine}{string.Join( Environment.NewLine, errors )}" );
	}

	private void Validate( List<ValidationMessage> messages )
	{
		var nodes = _nodes.Values.OrderBy( x => x.Id ).ToArray();

		ValidateInputOutputNodes( nodes, messages );
		FindCycles( nodes, messages );
		SortNodes( nodes );
		UpdateAsync( nodes );

		// Rebinding gives the binding, parameter and link messages; links use the order found above.
		// Placeholders of parameters the node no longer has are only kept while linked.
		foreach ( var node in nodes )
			node.UpdateParameters( false, messages );

		foreach ( var property in nodes.SelectMany( x => x.Properties.Values ) )
		{
			if ( property.Value is InvalidValue invalid )
				messages.Add( ValidationMessage.InvalidValue( property, invalid ) );
		}

		ValidateVariables( nodes, messages );

		foreach ( var node in nodes )
		{
			if ( node.SortedIndex is null && node.Definition != NodeLibrary.Comment && (node.Parent is null || node.Parent.SortedIndex is not null) )
				messages.Add( ValidationMessage.Unreachable( node ) );
		}

		if ( Kind == NodeKind.Expression )
		{
			foreach ( var output in nodes.Where( x => x is { SortedIndex: not null, IsAsync: true } )
				.SelectMany( x => x.Inputs.Values.Where( y => y.IsSignal ).SelectMany( y => y.Links ) )
				.Select( x => x.Source ).Distinct() )
			{
				messages.Add( ValidationMessage.NoAsyncInExpressionGraph( output ) );
			}
		}
	}

	private void ValidateInputOutputNodes( Node[] nodes, List<ValidationMessage> messages )
	{
		var inputNode = InputNode;

		if ( inputNode is null )
			messages.Add( ValidationMessage.MissingInputNode( this ) );

		foreach ( var node in nodes.Where( x => x.Definition == NodeLibrary.Input && x != inputNode ) )
			messages.Add( ValidationMessage.TooManyInputs( node ) );

		// Output nodes are named by the output signal they fire, the primary one by default.
		var names = new HashSet<string>();

		foreach ( var node in OutputNodes )
		{
			var name = node.Properties.GetValueOrDefault( OutputNodeDefinition.Name.Name )?.Value as string ?? "_signal";

			if ( !names.Add( name ) )
				messages.Add( name == "_signal" ? ValidationMessage.TooManyPrimaryOutputs( node ) : ValidationMessage.NameNotUnique( node ) );
		}

		if ( !names.Contains( "_signal" ) )
			messages.Add( ValidationMessage.MissingOutputNode( this ) );
	}

	private static void FindCycles( Node[] nodes, List<ValidationMessage> messages )
	{
		// False while a node's sources are being visited, true once they all were.
		var visited = new Dictionary<Node, bool>();

		void Visit( Node node )
		{
			visited[node] = false;

			foreach ( var link in node.Inputs.Links )
			{
				if ( !visited.TryGetValue( link.Source.Node, out var done ) )
					Visit( link.Source.Node );
				else if ( !done )
					messages.Add( ValidationMessage.CycleDetected( link ) );
			}

			visited[node] = true;
		}

		foreach ( var node in nodes.Where( x => !visited.ContainsKey( x ) ) )
			Visit( node );
	}

	/// <summary>
	/// Numbers the nodes the graph runs in the order they run: a node after the nodes it reads from, and what
	/// each output signal runs in turn, by node id. Nodes that never run get <see langword="null"/>.
	/// </summary>
	private void SortNodes( Node[] nodes )
	{
		var actions = new HashSet<Node>();

		void AddActions( Node node )
		{
			if ( actions.Add( node ) )
			{
				foreach ( var link in node.Outputs.Values.Where( x => x.IsSignal ).SelectMany( x => x.Links ) )
					AddActions( link.Target.Node );
			}
		}

		var index = 0;
		var visited = new HashSet<Node>();

		void Visit( Node node )
		{
			if ( !visited.Add( node ) )
				return;

			foreach ( var source in node.Inputs.Links.Select( x => x.Source.Node ) )
			{
				if ( source.Kind == NodeKind.Expression || actions.Contains( source ) )
					Visit( source );
			}

			node.SortedIndex = index++;

			// Secondary signals run while the node runs, the primary one after it.
			foreach ( var output in node.Outputs.Values.Where( x => x.IsSignal ).OrderBy( x => x.IsPrimarySignal ) )
			{
				foreach ( var link in output.Links.OrderBy( x => x.Target.Node.Id ) )
					Visit( link.Target.Node );
			}
		}

		foreach ( var node in nodes )
			node.SortedIndex = null;

		if ( InputNode is { } inputNode )
		{
			AddActions( inputNode );
			Visit( inputNode );
		}
	}

	/// <summary>
	/// Finds the signal outputs that run something async, and the nodes made async by what they run.
	/// </summary>
	private static void UpdateAsync( Node[] nodes )
	{
		var runsAsync = new Dictionary<Node, bool>();

		bool RunsAsync( Node node )
		{
			if ( runsAsync.TryGetValue( node, out var result ) )
				return result;

			// Stops at cycles, which are errors anyway.
			runsAsync[node] = false;

			var signals = node.Outputs.Values.Where( x => x.IsSignal ).ToArray();

			foreach ( var signal in signals )
				signal.InvokesAsync = signal.Links.Any( x => RunsAsync( x.Target.Node ) );

			// A sub-graph action is invoked async. Other nodes await the signals they fire while running,
			// except method calls that don't inherit async from them.
			node.ForceAsync = node.Binding.Target is ActionGraph { Kind: NodeKind.Action }
				|| (node.Binding.Target is not MethodBase || node.Attributes.OfType<INodeAttribute>().Any( x => x.InheritAsync ))
				&& signals.Any( x => x is { IsPrimarySignal: false, InvokesAsync: true, Definition.IsNotAwaited: false } );

			return runsAsync[node] = node.IsAsync || signals.Any( x => x is { IsPrimarySignal: true, InvokesAsync: true } );
		}

		foreach ( var node in nodes )
			RunsAsync( node );
	}

	private void ValidateVariables( Node[] nodes, List<ValidationMessage> messages )
	{
		foreach ( var variable in _variables.Values )
			variable.Validate( messages );

		foreach ( var property in nodes.SelectMany( x => x.VariableReferences ).DistinctBy( x => x.Value ) )
		{
			var variable = (Variable)property.Value!;

			if ( _variables.GetValueOrDefault( variable.Name ) is not { } defined )
				messages.Add( ValidationMessage.MissingVariable( property, variable.Name ) );
			else if ( defined != variable )
				messages.Add( ValidationMessage.NameNotUnique( variable ) );
		}

		// Var nodes read their variable unless they only set it, and write it when they run.
		var varNodes = nodes.Where( x => x.Definition == NodeLibrary.Variable && x.Properties.Variable.Value is Variable ).ToArray();

		foreach ( var node in varNodes )
		{
			var variable = (Variable)node.Properties.Variable.Value!;
			var kind = node.Properties.GetValueOrDefault( "_kind" )?.Value as AssignmentKind?;

			if ( variable.DefaultValue is not null || (node.Kind == NodeKind.Action && kind is null or AssignmentKind.Set) )
				continue;

			var assignments = varNodes.Where( x => x.Kind == NodeKind.Action && x.Properties.Variable.Value == variable ).ToArray();

			if ( GetAccessPoints( node ).Any( x => !GetNodesRunBefore( x ).Overlaps( assignments ) ) )
				messages.Add( ValidationMessage.VariableNotAlwaysAssigned( node, variable ) );
		}
	}

	/// <summary>
	/// Is the value of <paramref name="link"/>'s source, provided by some of its node's output signals, only read
	/// by nodes that those signals run?
	/// </summary>
	internal static bool IsAlwaysAvailable( Link link )
	{
		var providers = link.Source.Node.Outputs.Values
			.Where( x => link.Source.Definition.ProvidedBy!.Contains( x.Name ) )
			.ToArray();

		return GetAccessPoints( link.Target.Node ).All( x => providers.Any( y => RunsWithin( x, y ) ) );
	}

	/// <summary>
	/// The running action nodes where the value of <paramref name="node"/> is read: the node itself if it's an action,
	/// else the nodes reading its outputs.
	/// </summary>
	private static IReadOnlyCollection<Node> GetAccessPoints( Node node )
	{
		var result = new HashSet<Node>();
		var visited = new HashSet<Node>();

		void Visit( Node current )
		{
			if ( !visited.Add( current ) )
				return;

			if ( current.Kind == NodeKind.Expression )
			{
				foreach ( var link in current.Outputs.Links )
					Visit( link.Target.Node );
			}
			else if ( current.SortedIndex is not null )
			{
				result.Add( current );
			}
		}

		Visit( node );
		return result;
	}

	/// <summary>
	/// Is <paramref name="node"/> only ever run by <paramref name="signal"/>, directly or through the nodes it runs?
	/// </summary>
	private static bool RunsWithin( Node node, Node.Output signal )
	{
		var path = new HashSet<Node>();

		bool Within( Node current )
		{
			var sources = current.Inputs.Values.Where( x => x.IsSignal ).SelectMany( x => x.Links ).Select( x => x.Source ).ToArray();

			if ( sources.Length == 0 || !path.Add( current ) )
				return false;

			var result = sources.All( x => x == signal || Within( x.Node ) );
			path.Remove( current );
			return result;
		}

		return Within( node );
	}

	/// <summary>
	/// Nodes that always ran before <paramref name="node"/> runs: those whose signals run it, and those run earlier
	/// (through primary signals) by the same signals.
	/// </summary>
	private static HashSet<Node> GetNodesRunBefore( Node node )
	{
		var result = new HashSet<Node>();

		void AddChain( Node current )
		{
			if ( !result.Add( current ) )
				return;

			foreach ( var link in current.Outputs.Values.Where( x => x.IsPrimarySignal ).SelectMany( x => x.Links ) )
				AddChain( link.Target.Node );
		}

		for ( var current = node;
			current.Inputs.Values.FirstOrDefault( x => x.IsSignal )?.Link?.Source is { } source && result.Add( source.Node );
			current = source.Node )
		{
			foreach ( var link in source.Links.Where( x => x.Target.Node.SortedIndex < current.SortedIndex ) )
				AddChain( link.Target.Node );
		}

		return result;
	}
}
