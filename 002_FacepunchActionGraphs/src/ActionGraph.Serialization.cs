namespace Facepunch.ActionGraphs;

partial class ActionGraph
{
	//
	// Serialization
	//

	[ThreadStatic] private static SerializationOptions? _serializationOptions;

	/// <summary>
	/// Options of the serialization in progress on this thread, <see cref="SerializationOptions.Empty"/> outside of one.
	/// </summary>
	public static SerializationOptions SerializationOptions => _serializationOptions ?? SerializationOptions.Empty;

	/// <summary>
	/// Makes <paramref name="options"/> the <see cref="SerializationOptions"/> of this thread, until the returned
	/// scope is disposed, which restores the previous options.
	/// </summary>
	public static IDisposable PushSerializationOptions( SerializationOptions options )
	{
		var scope = new SerializationOptionsScope( _serializationOptions );
		_serializationOptions = options;
		return scope;
	}

	private sealed class SerializationOptionsScope( SerializationOptions? previous ) : IDisposable
	{
		public void Dispose() => _serializationOptions = previous;
	}

	/// <summary>
	/// Writes this graph as a model of the latest version. Constant and variable child nodes
	/// are written as the links they provide, not as nodes. With a <paramref name="selection"/>, only the
	/// nodes it holds, the links between them and the variables they refer to are written.
	/// </summary>
	internal ActionGraphModel Serialize( JsonSerializerOptions options, IReadOnlySet<Node>? selection = null )
	{
		var nodes = _nodes.Values.Where( x => !x.CanSkipSerialization && (selection?.Contains( x ) ?? true) ).OrderBy( x => x.Id ).ToArray();
		var variables = _variables.Values.Where( x => selection?.Any( y => y.VariableReferences.Any( z => z.Value == x ) ) ?? true );

		return new ActionGraphModel( 9, Guid, null, ChangeId, UserData.Count > 0 ? UserData : null,
			new ActionGraphParametersModel(
				Inputs.Values.Select( x => x.Serialize( options ) ).ToArray(),
				Outputs.Values.Select( x => x.Serialize( options ) ).ToArray() ),
			variables.Select( x => x.Serialize( options ) ).ToArray(),
			nodes.Select( x => x.Serialize( options ) ).ToArray(),
			nodes.SelectMany( x => x.Inputs.Links ).Where( x => selection?.Contains( x.Source.Node ) ?? true )
				.Select( x => SerializeLink( x, options ) ).ToArray() );
	}

	/// <summary>
	/// Writes this graph with <paramref name="defaults"/> for its inputs and exposed properties. With
	/// <see cref="SerializationOptions.WriteCacheReferences"/>, a graph held by the <see cref="SerializationOptions.Cache"/>
	/// is written as a reference to it.
	/// </summary>
	internal ActionGraphModel Serialize( IReadOnlyDictionary<string, object>? defaults, JsonSerializerOptions options )
	{
		var model = SerializationOptions is { WriteCacheReferences: true, Cache: { } cache } && cache.TryGetValue( Guid, out _ )
			? new ActionGraphModel( 9, RefGuid: Guid )
			: Serialize( options );

		return model.WithDefaults( defaults, this, options );
	}

	private static LinkModel SerializeLink( Link link, JsonSerializerOptions options )
	{
		var (source, target) = (link.Source.Node, link.Target);
		int? index = link.IsArrayElement ? target.IndexOfLink( link ) : null;

		if ( !source.CanSkipSerialization )
			return new OutputLinkModel( source.Id, link.Source.Name, target.Node.Id, target.Name, index );

		if ( source.Definition == source.NodeLibrary.Variable )
			return new VariableLinkModel( ((Variable)source.Properties.Variable.Value!).Name, target.Node.Id, target.Name, index );

		var value = source.Properties.Value;
		return new ConstantLinkModel( source.Id, value.Value.SerializeExpected( value.DeserializationSafeType, options ),
			target.Node.Id, target.Name, index );
	}

	/// <summary>
	/// Creates the graph described by <paramref name="model"/>, which must already be upgraded to the latest version.
	/// A reference to a graph in the <see cref="SerializationOptions.Cache"/> gives that graph.
	/// </summary>
	internal static ActionGraph Load( ActionGraphModel model, SerializationOptions options, NodeLibrary nodeLibrary,
		JsonSerializerOptions jsonOptions )
	{
		model = model.ResolveAlias( options );

		if ( model.RefGuid is { } refGuid && options.Cache?.TryGetValue( refGuid, out var cached ) is true )
			return cached;

		if ( options.MakeGuidsUnique && model.Guid is { } guid && nodeLibrary.GetGraphs( guid ).Any() )
			model = model with { Guid = null };

		var graph = new ActionGraph( nodeLibrary );
		graph.Load( model, jsonOptions );
		return graph;
	}

	private void Load( ActionGraphModel model, JsonSerializerOptions options )
	{
		IsDeserializing = true;
		Guid = model.Guid ?? Guid.NewGuid();

		var parameters = NodeBinding.FromParametersModel( model.Parameters ?? new(), options );
		SetParameters( parameters.Inputs, parameters.Outputs );

		LoadElements( model, options );

		foreach ( var (key, value) in model.UserData ?? [] )
			UserData[key] = value?.DeepClone();

		IsDeserializing = false;
		ChangeId = model.ChangeId ?? 0;
	}

	/// <summary>
	/// Adds the variables this graph has no variable of the same name for, the nodes and the links of <paramref name="model"/>,
	/// giving what was added (nodes with their child nodes).
	/// </summary>
	private InsertResult LoadElements( ActionGraphModel model, JsonSerializerOptions options )
	{
		var firstId = _nextNodeId;
		var variables = new List<Variable>();
		var links = new List<Link>();

		// Variables come first: nodes find the variables they refer to by name.
		foreach ( var variableModel in (model.Variables ?? []).Where( x => !_variables.ContainsKey( x.Name ) ) )
		{
			var variable = Variable.Deserialize( this, variableModel, options );
			_variables.Add( variable.Name, variable );
			variable.IsValid = true;
			variables.Add( variable );
		}

		// Parents before their children.
		foreach ( var nodeModel in (model.Nodes ?? []).OrderBy( x => x.Id ) )
			AddNodeInternal( Node.Deserialize( this, nodeModel, model.Defaults, options ) );

		foreach ( var link in model.Links ?? [] )
		{
			var target = _nodes[link.DstId].GetOrCreateInput( link.DstName );
			ILinkSource source = link switch
			{
				OutputLinkModel output => _nodes[output.SrcId].GetOrCreateOutput( output.SrcName ),
				VariableLinkModel variable => _variables[variable.Variable],
				_ => LoadConstant( (ConstantLinkModel)link, target, model.Defaults, options )
			};

			var added = link.DstIndex is { } index ? target.SetLinkSafe( source, index ) : target.SetLink( source );
			links.Add( added! );
		}

		return new InsertResult( variables, _nodes.Values.Where( x => x.Id >= firstId ).OrderBy( x => x.Id ).ToArray(), links );
	}

	/// <summary>
	/// Adds the constant child node of a constant link, keeping its id, with its value read as the type of the linked input.
	/// The value of an exposed constant is kept in <paramref name="defaults"/>.
	/// </summary>
	private Node.Output LoadConstant( ConstantLinkModel link, Node.Input target, IReadOnlyDictionary<string, JsonNode>? defaults,
		JsonSerializerOptions options )
	{
		var input = target.Node.DeserializationSafeBinding.Inputs.FirstOrDefault( x => x.Name == target.Name );
		var node = AddNodeInternal( new Node( this, link.Id ?? _nextNodeId, NodeLibrary.Constant, target.Node ) );

		target.Node.AddChildInternal( node );
		node.Properties.Value.Value = (link.Value ?? defaults?.GetValueOrDefault( node.Properties.Value.GraphInputName )).DeserializeExpected( link.DstIndex is null ? input?.Type : input?.ElementType, options );

		return node.Outputs.Result;
	}
}
