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
	/// are written as the links they provide, not as nodes.
	/// </summary>
	internal ActionGraphModel Serialize( JsonSerializerOptions options )
	{
		var nodes = _nodes.Values.Where( x => !x.CanSkipSerialization ).OrderBy( x => x.Id ).ToArray();

		return new ActionGraphModel( 9, Guid, null, ChangeId, UserData.Count > 0 ? UserData : null,
			new ActionGraphParametersModel(
				Inputs.Values.Select( x => x.Serialize( options ) ).ToArray(),
				Outputs.Values.Select( x => x.Serialize( options ) ).ToArray() ),
			_variables.Values.Select( x => x.Serialize( options ) ).ToArray(),
			nodes.Select( x => x.Serialize( options ) ).ToArray(),
			nodes.SelectMany( x => x.Inputs.Links ).Select( x => SerializeLink( x, options ) ).ToArray() );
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
	/// </summary>
	internal static ActionGraph Load( ActionGraphModel model, SerializationOptions options, NodeLibrary nodeLibrary,
		JsonSerializerOptions jsonOptions )
	{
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

		// Variables come first: nodes find the variables they refer to by name.
		foreach ( var variableModel in model.Variables ?? [] )
		{
			var variable = Variable.Deserialize( this, variableModel, options );
			_variables.Add( variable.Name, variable );
			variable.IsValid = true;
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
				_ => LoadConstant( (ConstantLinkModel)link, target, options )
			};

			if ( link.DstIndex is { } index )
				target.SetLinkSafe( source, index );
			else
				target.SetLink( source );
		}

		foreach ( var (key, value) in model.UserData ?? [] )
			UserData[key] = value?.DeepClone();

		IsDeserializing = false;
		ChangeId = model.ChangeId ?? 0;
	}

	/// <summary>
	/// Adds the constant child node of a constant link, keeping its id, with its value read as the type of the linked input.
	/// </summary>
	private Node.Output LoadConstant( ConstantLinkModel link, Node.Input target, JsonSerializerOptions options )
	{
		var input = target.Node.DeserializationSafeBinding.Inputs.FirstOrDefault( x => x.Name == target.Name );
		var node = AddNodeInternal( new Node( this, link.Id ?? _nextNodeId, NodeLibrary.Constant, target.Node ) );

		target.Node.AddChildInternal( node );
		node.Properties.Value.Value = link.Value.DeserializeExpected( link.DstIndex is null ? input?.Type : input?.ElementType, options );

		return node.Outputs.Result;
	}
}
