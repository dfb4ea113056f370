namespace Facepunch.ActionGraphs;

/// <summary>
/// A graph of nodes linked by their inputs and outputs, with variables and its own inputs and outputs.
/// </summary>
/// <remarks>
/// Each part lives in its own file: ActionGraph.cs (the graph model), ActionGraph.Validation.cs,
/// ActionGraph.Serialization.cs, ActionGraph.Compilation.cs and ActionGraph.SubGraph.cs.
/// </remarks>
public partial class ActionGraph : IMessageContext, INodeContainer
{
	//
	// Graph model
	//

	private readonly Dictionary<int, Node> _nodes = new();
	private readonly Dictionary<string, Variable> _variables = new();
	private readonly HashSet<Node> _dirtyNodes = new();

	// Invalidates each compiled form of this graph; run and cleared by the next change.
	private readonly List<Action> _invalidateCompiled = new();

	private Guid _guid;
	private int _nextNodeId;
	private int _editDepth;
	private bool _isDeserializing;

	/// <summary>
	/// Creates an empty graph, with no parameters, nodes or variables, registered with <paramref name="nodeLibrary"/>.
	/// </summary>
	public ActionGraph( NodeLibrary nodeLibrary )
	{
		NodeLibrary = nodeLibrary;
		_guid = Guid.NewGuid();
		NodeLibrary.RegisterGraph( this );
	}

	public NodeLibrary NodeLibrary { get; }

	/// <summary>
	/// Identifies this graph, and its copies, across serialization.
	/// </summary>
	public Guid Guid
	{
		get => _guid;
		internal set
		{
			NodeLibrary.UnregisterGraph( this );
			_guid = value;
			NodeLibrary.RegisterGraph( this );
		}
	}

	/// <summary>
	/// Incremented by each change, to tell newer copies of a graph from older ones.
	/// </summary>
	public int ChangeId { get; internal set; }

	/// <summary>
	/// A JSON document that can be used to store additional meta data across serialization/deserialization.
	/// </summary>
	public JsonObject UserData { get; } = new();

	/// <summary>
	/// Title, description, group and icon of this graph, read from the <see cref="UserData"/> keys of the same names.
	/// </summary>
	public DisplayInfo DisplayInfo => new( (string?)UserData["Title"], (string?)UserData["Description"],
		(string?)UserData["Group"], (string?)UserData["Icon"] );

	/// <summary>
	/// <see cref="NodeKind.Action"/> if the graph has a primary input signal, otherwise <see cref="NodeKind.Expression"/>.
	/// </summary>
	public NodeKind Kind => Inputs.Values.Any( x => x.IsPrimarySignal ) ? NodeKind.Action : NodeKind.Expression;

	public IReadOnlyDictionary<string, InputDefinition> Inputs { get; private set; } = new Dictionary<string, InputDefinition>();
	public IReadOnlyDictionary<string, OutputDefinition> Outputs { get; private set; } = new Dictionary<string, OutputDefinition>();

	/// <summary>
	/// The output of the input node for the graph input marked as target, if any.
	/// </summary>
	public Node.Output? TargetOutput => Inputs.Values.FirstOrDefault( x => x.IsTarget ) is { } target
		? InputNode?.Outputs.GetValueOrDefault( target.Name )
		: null;

	public IReadOnlyDictionary<int, Node> Nodes => _nodes;
	public IReadOnlyDictionary<string, Variable> Variables => _variables;

	/// <summary>
	/// Node properties whose values can't be cached, which become extra inputs of the compiled graph.
	/// </summary>
	public IEnumerable<Node.Property> ExposedProperties => _nodes.Values
		.OrderBy( x => x.Id )
		.SelectMany( x => x.Properties.Values )
		.Where( x => !x.CanCacheValue );

	/// <summary>
	/// The node where the graph starts, <see langword="null"/> if there's none.
	/// </summary>
	public Node? InputNode => _nodes.Values.Where( x => x.Definition == NodeLibrary.Input ).MinBy( x => x.Id );

	public IEnumerable<Node> OutputNodes => _nodes.Values.Where( x => x.Definition == NodeLibrary.Output ).OrderBy( x => x.Id );

	/// <summary>
	/// The output node of the default output signal, if any.
	/// </summary>
	public Node? PrimaryOutputNode => OutputNodes.FirstOrDefault( x =>
		x.Properties.GetValueOrDefault( OutputNodeDefinition.Name.Name )?.Value is null or "_signal" );

	/// <summary>
	/// While set, changed nodes are only marked dirty. They are rebound once it's cleared.
	/// </summary>
	internal bool IsDeserializing
	{
		get => _isDeserializing;
		set
		{
			_isDeserializing = value;
			UpdateDirtyNodes();
		}
	}

	public string StackTraceIdentifier => $"ActionGraph[{Guid}]";

	ActionGraph IMessageContext.ActionGraph => this;
	IMessageContext? IMessageContext.Parent => null;

	/// <summary>
	/// Replaces the inputs and outputs of this graph, and rebinds the nodes that depend on them.
	/// </summary>
	public void SetParameters( IEnumerable<InputDefinition> inputs, IEnumerable<OutputDefinition> outputs )
	{
		Inputs = inputs.ToDictionary( x => x.Name );
		Outputs = outputs.ToDictionary( x => x.Name );

		Edit( () =>
		{
			foreach ( var node in _nodes.Values )
				node.MarkDirty();

			Changed();
		} );
	}

	/// <summary>
	/// Adds a variable named <paramref name="name"/>, which must be unique in this graph.
	/// </summary>
	public Variable AddVariable( string name, Type type )
	{
		if ( _variables.ContainsKey( name ) )
			throw new Exception( "A variable with that name already exists." );

		var variable = new Variable( this, name, type ) { IsValid = true };
		_variables.Add( name, variable );
		Changed();
		return variable;
	}

	public Node AddNode( NodeDefinition definition ) => AddNode( definition, null );

	/// <summary>
	/// Adds a node of the given definition, as a child of <paramref name="parent"/> if it's set.
	/// </summary>
	public Node AddNode( NodeDefinition definition, Node? parent )
	{
		var node = AddNodeInternal( new Node( this, _nextNodeId, definition, parent ) );
		parent?.AddChildInternal( node );
		Changed();
		return node;
	}

	private Node AddNodeInternal( Node node )
	{
		_nodes.Add( node.Id, node );
		_nextNodeId = Math.Max( _nextNodeId, node.Id + 1 );
		node.IsValid = true;
		return node;
	}

	internal void RemoveNode( Node node ) => Edit( () =>
	{
		foreach ( var child in node.Children.ToArray() )
			child.Remove();

		node.IsValid = false;

		foreach ( var link in node.Links.ToArray() )
			RemoveLink( link );

		node.Parent?.RemoveChildInternal( node );
		_nodes.Remove( node.Id );
	} );

	/// <summary>
	/// Rebinds <paramref name="node"/>, once the edit in progress is done, and invalidates compiled forms of this graph.
	/// </summary>
	internal void MarkDirty( Node node )
	{
		_dirtyNodes.Add( node );
		Changed();

		if ( _editDepth == 0 )
			UpdateDirtyNodes();
	}

	/// <summary>
	/// Counts a change, and invalidates the compiled forms of this graph.
	/// </summary>
	private void Changed()
	{
		++ChangeId;

		foreach ( var invalidate in _invalidateCompiled )
			invalidate();

		_invalidateCompiled.Clear();
	}

	private void UpdateDirtyNodes()
	{
		if ( IsDeserializing )
			return;

		Edit( () =>
		{
			while ( _dirtyNodes.FirstOrDefault() is { } node )
			{
				_dirtyNodes.Remove( node );

				if ( node.IsValid )
					node.UpdateParameters();
			}
		} );
	}

	private void Edit( Action edit ) => Edit( () =>
	{
		edit();
		return true;
	} );

	/// <summary>
	/// Runs <paramref name="edit"/>, then rebinds the nodes it marked dirty.
	/// </summary>
	private T Edit<T>( Func<T> edit )
	{
		++_editDepth;

		try
		{
			return edit();
		}
		finally
		{
			if ( --_editDepth == 0 && _dirtyNodes.Count > 0 )
				UpdateDirtyNodes();
		}
	}

	internal void UpdateVariableName( Variable variable, string oldName )
	{
		_variables.Remove( oldName );
		_variables.Add( variable.Name, variable );
		Changed();
	}

	internal void RemoveVariable( Variable variable )
	{
		_variables.Remove( variable.Name );
		variable.IsValid = false;
		variable.MarkDirty();
		Changed();
	}

	/// <summary>
	/// Links <paramref name="target"/> to <paramref name="source"/>, replacing its link (or its link at <paramref name="index"/>).
	/// An <paramref name="index"/> equal to the number of links adds a link at the end.
	/// </summary>
	public Link? SetLink( Node.Input target, ILinkSource source, int? index = null ) => Edit( () =>
	{
		if ( index is { } i )
		{
			if ( target.LinkArray is null || i == target.LinkArray.Count )
				return InsertLink( target, source, i );

			var existing = target.LinkArray[i];
			if ( source.Equals( existing.Source ) )
				return existing;

			var element = new Link( source.GetOutput( target ), target );
			target.SetLinkInternal( element, i );
			element.Source.AddLinkInternal( element );
			DetachLink( existing );
			return element;
		}

		if ( target.Link is { } single && source.Equals( single.Source ) )
			return single;

		var link = new Link( source.GetOutput( target ), target );
		var oldLinks = target.Links.ToArray();

		target.SetLinkInternal( link );
		link.Source.AddLinkInternal( link );

		foreach ( var old in oldLinks )
			DetachLink( old );

		return link;
	} );

	/// <summary>
	/// Inserts a link to <paramref name="source"/> at <paramref name="index"/> of the links of array input <paramref name="target"/>.
	/// A single link of <paramref name="target"/> is replaced.
	/// </summary>
	public Link? InsertLink( Node.Input target, ILinkSource source, int index ) => Edit( () =>
	{
		var link = new Link( source.GetOutput( target ), target );
		var single = target.Link;

		target.InsertLinkInternal( link, index );
		link.Source.AddLinkInternal( link );

		if ( single is not null )
			DetachLink( single );

		return link;
	} );

	/// <summary>
	/// Replaces the links of array input <paramref name="target"/> with links to <paramref name="sources"/>, in order.
	/// </summary>
	public IReadOnlyList<Link> SetLinks( Node.Input target, IEnumerable<ILinkSource> sources ) => Edit( () =>
	{
		var links = sources.Select( x => new Link( x.GetOutput( target ), target ) ).ToArray();
		var oldLinks = target.Links.ToArray();

		target.SetLinksInternal( links );

		foreach ( var link in links )
			link.Source.AddLinkInternal( link );

		foreach ( var old in oldLinks )
			DetachLink( old );

		return links;
	} );

	public void RemoveLink( Link link ) => Edit( () =>
	{
		link.Target.RemoveLinkInternal( link );
		DetachLink( link );
	} );

	/// <summary>
	/// Removes <paramref name="link"/> from its source, and removes the source's node if it's a
	/// constant or variable child node left with no links.
	/// </summary>
	private void DetachLink( Link link )
	{
		link.Source.RemoveLinkInternal( link );

		if ( link.Source.Node is { Parent: not null } node
			&& (node.Definition == NodeLibrary.Constant || node.Definition == NodeLibrary.Variable)
			&& !node.Outputs.Values.Any( x => x.IsLinked ) )
		{
			node.Remove();
		}
	}
}
