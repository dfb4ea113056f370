namespace Facepunch.ActionGraphs;

partial class ActionGraph
{
	//
	// Sub-graphs
	//

	private static IEnumerable<Node> WithChildren( Node node ) => node.Children.SelectMany( WithChildren ).Prepend( node );

	/// <summary>
	/// Moves <paramref name="nodes"/> into a new graph, replacing them with the node <paramref name="createNode"/> returns.
	/// Links crossing the selection become inputs and outputs of the new graph, linked to that node.
	/// Returns <see langword="null"/> if that isn't possible: the selection must hold the parents of its nodes, no input or
	/// output node, and be run by at most one signal, ending in one primary signal.
	/// </summary>
	public async Task<CreateSubGraphResult?> CreateSubGraphAsync( IEnumerable<Node> nodes, JsonSerializerOptions jsonOptions,
		CreateSubGraphNodeDelegate createNode )
	{
		var selection = nodes.SelectMany( WithChildren ).ToHashSet();
		var incoming = selection.SelectMany( x => x.Inputs.Links ).Where( x => !selection.Contains( x.Source.Node ) ).ToArray();
		var outgoing = selection.SelectMany( x => x.Outputs.Links ).Where( x => !selection.Contains( x.Target.Node ) ).ToArray();
		var signalIn = incoming.Where( x => x.Target.IsSignal ).Select( x => x.Source ).Distinct().ToArray();
		var signalOut = outgoing.Where( x => x.Source.IsSignal ).Select( x => x.Source ).Distinct().ToArray();

		if ( selection.Count == 0 || signalIn.Length > 1 || signalOut.Length != signalIn.Length
			|| signalOut.Any( x => !x.IsPrimarySignal )
			|| selection.Any( x => x.Parent is { } parent && !selection.Contains( parent )
				|| x.Definition == NodeLibrary.Input || x.Definition == NodeLibrary.Output ) )
		{
			return null;
		}

		var isAction = signalIn.Length > 0;
		var names = new HashSet<string> { "_signal" };
		var inputs = incoming.Where( x => !x.Target.IsSignal ).GroupBy( x => x.Source ).ToDictionary( x => x.Key,
			x => new InputDefinition( UniqueName( x.First().Target.Name, names ), x.Key.Type, InputFlags.Required, x.First().Target.Display ) );
		var outputs = outgoing.Where( x => !x.Source.IsSignal ).Select( x => x.Source ).Distinct().ToDictionary( x => x,
			x => new OutputDefinition( UniqueName( x.Name, names ), x.Type, OutputFlags.None, x.Display,
				isAction ? new HashSet<string> { "_signal" } : null ) );

		jsonOptions = jsonOptions.ExtendOptions( NodeLibrary.TypeLoader );

		var subGraph = Load( Serialize( jsonOptions, selection ) with { Guid = null, ChangeId = null, UserData = null },
			SerializationOptions.Empty, NodeLibrary, jsonOptions );

		subGraph.SetParameters( inputs.Values.Prepend( InputDefinition.PrimarySignal() ).Skip( isAction ? 0 : 1 ),
			outputs.Values.Prepend( OutputDefinition.PrimarySignal() ).Skip( isAction ? 0 : 1 ) );

		var inputNode = subGraph.AddNode( NodeLibrary.Input );
		var outputNode = subGraph.AddNode( NodeLibrary.Output );
		outputNode.Inputs.Signal.SetLink( isAction ? subGraph.Nodes[signalOut[0].Node.Id].Outputs[signalOut[0].Name] : inputNode.Outputs.Signal );

		foreach ( var link in incoming )
			Relink( subGraph.Nodes[link.Target.Node.Id].Inputs[link.Target.Name], inputNode.Outputs[link.Target.IsSignal ? "_signal" : inputs[link.Source].Name], link );

		foreach ( var (source, output) in outputs )
			outputNode.Inputs[output.Name].SetLink( subGraph.Nodes[source.Node.Id].Outputs[source.Name] );

		var graphNode = await createNode( subGraph );

		foreach ( var link in incoming )
			graphNode.Inputs[link.Target.IsSignal ? "_signal" : inputs[link.Source].Name].SetLink( link.Source );

		foreach ( var link in outgoing )
			Relink( link.Target, graphNode.Outputs[link.Source.IsSignal ? "_signal" : outputs[link.Source].Name], link );

		foreach ( var node in selection )
			node.Remove();

		return new CreateSubGraphResult( subGraph, graphNode );
	}

	private static string UniqueName( string name, HashSet<string> names )
	{
		var unique = name;

		for ( var i = 2; !names.Add( unique ); ++i )
			unique = $"{name}{i}";

		return unique;
	}

	/// <summary>
	/// Links <paramref name="target"/> to <paramref name="source"/>, at the array index of <paramref name="old"/> if it has one.
	/// </summary>
	private static void Relink( Node.Input target, ILinkSource source, Link old )
	{
		if ( old.IsArrayElement )
			target.SetLinkSafe( source, old.Target.IndexOfLink( old ) );
		else
			target.SetLink( source );
	}

	/// <summary>
	/// Writes <paramref name="nodes"/> and their child nodes, the links between them and the variables they refer to,
	/// as graph JSON that <see cref="Insert"/> can add to a graph.
	/// </summary>
	public string SerializeNodes( IEnumerable<Node> nodes, JsonSerializerOptions options )
	{
		options = options.ExtendOptions( NodeLibrary.TypeLoader );
		return JsonSerializer.Serialize( Serialize( options, nodes.SelectMany( WithChildren ).ToHashSet() ), options );
	}

	/// <summary>
	/// Adds the nodes, links and variables of graph JSON, for example from <see cref="SerializeNodes"/>, to this graph.
	/// The nodes get new ids; a variable is only added if this graph has none of the same name.
	/// </summary>
	public InsertResult Insert( string json, JsonSerializerOptions options )
	{
		options = options.ExtendOptions( NodeLibrary.TypeLoader );

		var model = JsonExtensions.DeserializeActionGraphModel( json, NodeLibrary, options );
		var ids = (model.Nodes ?? []).Select( x => x.Id )
			.Concat( (model.Links ?? []).OfType<ConstantLinkModel>().Select( x => x.Id ).OfType<int>() )
			.Order().Select( ( x, i ) => (x, _nextNodeId + i) ).ToDictionary();

		IsDeserializing = true;

		var result = LoadElements( model with
		{
			Nodes = model.Nodes?.Select( x => x.Remapped( ids ) ).ToArray(),
			Links = model.Links?.Select( x => (x switch
			{
				OutputLinkModel link => link with { SrcId = ids[link.SrcId] },
				ConstantLinkModel { Id: { } id } link => link with { Id = ids[id] },
				_ => x
			}) with { DstId = ids[x.DstId] } ).ToArray(),
			Defaults = null
		}, options );

		IsDeserializing = false;
		return result;
	}
}
