using Facepunch.ActionGraphs;
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Diagnostics.CodeAnalysis;
using System;
using System.Collections;
using System.Reflection;
using System.Linq;
using NodeModel = Facepunch.ActionGraphs.NodeModel;

namespace Facepunch.ActionGraphs;

/// <summary>
/// Represents an instance of a <see cref="NodeDefinition"/> in <see cref="ActionGraph"/>.
/// Nodes can have inputs, outputs, and properties.
/// </summary>
/// <remarks>
/// There can only be one node per ID.
/// </remarks>
public class Node : IActionGraphElement, IMessageContext, INodeContainer, IComparable<Node>
{
	private readonly string _definitionIdent;

	/// <summary>
	/// A JSON document that can be used to store additional meta data across serialization/deserialization.
	/// </summary>
	[AllowNull]
	public JsonObject UserData { get; } = new();

	internal Node( ActionGraph action, int id, NodeDefinition definition, Node? parent )
	{
		_definitionIdent = definition.Identifier;
		_definitionGeneration = action.NodeLibrary.Generation;
		_definition = definition;
		ActionGraph = action;
		Id = id;
		Parent = parent;

		Properties = new NodeProperties( _properties );
		Inputs = new NodeInputs( _inputs );
		Outputs = new NodeOutputs( _outputs );

		DefaultBinding = Definition.Bind( BindingSurface.Empty );
		Binding = null!;
		UpdateParameters();
	}

	private readonly List<Node> _children = new();

	private readonly Dictionary<string, Input> _inputs = new();
	private readonly Dictionary<string, Output> _outputs = new();
	private readonly Dictionary<string, Property> _properties = new();

	private int _definitionGeneration;
	private NodeDefinition? _definition;

	internal int? SortedIndex { get; set; }

	// For target nodes, casting events, etc., where the action is called asynchronously.
	internal bool ForceAsync { get; set; }

	internal bool IsAsync => Kind == NodeKind.Action && (Binding.IsAsync || ForceAsync);

	/// <summary>
	/// The unique ID of the node within the <see cref="ActionGraph"/>.
	/// These IDs can be sparse, but cannot be negative.
	/// </summary>
	public int Id { get; }

	/// <summary>
	/// An optional parent node, which allows visually grouping nodes together in editors.
	/// This is just for organization, and has no impact on runtime behavior.
	/// </summary>
	public Node? Parent { get; }

	/// <summary>
	/// Child nodes, which are nodes that have this node as a parent.
	/// </summary>
	public IReadOnlyCollection<Node> Children => _children;

	/// <summary>
	/// The node definition provided by <see cref="NodeLibrary"/> that this node represents.
	/// </summary>
	public NodeDefinition Definition
	{
		get
		{
			if ( _definitionGeneration == NodeLibrary.Generation && _definition is not null )
				return _definition;

			_definitionGeneration = NodeLibrary.Generation;
			_definition = NodeLibrary.Get( _definitionIdent ) ?? NodeLibrary.GetMissing( _definitionIdent );
			return _definition;
		}
	}

	/// <summary>
	/// Human-readable display information for this node, including a title and description.
	/// </summary>
	public DisplayInfo DisplayInfo
	{
		get
		{
			return _formattedDisplayInfo ??= Binding.DisplayInfo.Format(
				name => Properties.GetValueOrDefault( name )?.Value,
				Inputs.Values.FirstOrDefault( x => x.IsTarget )?.Type );
		}
	}

	private DisplayInfo? _formattedDisplayInfo;

	/// <summary>
	/// Attributes provided by this node's definition, relevant to this node instance.
	/// </summary>
	public IReadOnlyCollection<Attribute> Attributes => Binding.Attributes;

	/// <summary>
	/// Properties that represent user-specified options.
	/// These are constants that can be linked to from a link input, but have no target parameter.
	/// </summary>
	public NodeProperties Properties { get; }

	/// <summary>
	/// Inputs that represent sources for dynamic data.
	/// They are symmetrical with <see cref="Outputs"/>, and can hold a <see cref="Constant"/> value.
	/// </summary>
	public NodeInputs Inputs { get; }

	/// <summary>
	/// Outputs that represent sources for dynamic data.
	/// They are symmetrical with <see cref="Inputs"/>.
	/// </summary>
	public NodeOutputs Outputs { get; }

	/// <summary>
	/// All properties that have a value of type <see cref="Variable"/>,
	/// i.e. this node refers to other variables in the graph.
	/// </summary>
	public IEnumerable<Property> VariableReferences => Properties.Values
		.Where( x => x.Type == typeof( Variable ) )
		.Where( x => x.Value is Variable );

	/// <summary>
	/// All links attached to either an <see cref="Inputs"/> or <see cref="Outputs"/> parameter.
	/// </summary>
	public IEnumerable<Link> Links => Inputs.Links.Union( Outputs.Links );

	/// <summary>
	/// If this node is a constant with a single output, the node itself takes up unnecessary space, which we should avoid.
	/// </summary>
	internal bool CanSkipSerialization => Parent is not null
		&& Kind != NodeKind.Action
		&& (Definition == NodeLibrary.Constant
			|| Definition == NodeLibrary.Variable
			|| Outputs.Values.All( x => !x.IsLinked ));

	/// <summary>
	/// The action graph this node belongs to. Cannot be changed.
	/// </summary>
	public ActionGraph ActionGraph { get; }

	public string StackTraceIdentifier => $"{ActionGraph.StackTraceIdentifier}.Node{Id}";

	IMessageContext IMessageContext.Parent => (IMessageContext?)Parent ?? ActionGraph;

	public bool IsValid { get; internal set; }

	int IComparable<Node>.CompareTo( Node? other )
	{
		if ( ReferenceEquals( this, other ) ) return 0;
		return other is null ? 1 : Id.CompareTo( other.Id );
	}

	public NodeLibrary NodeLibrary => ActionGraph.NodeLibrary;

	/// <summary>
	/// Creates a child node of a given type, which overrides the new node's <see cref="Parent"/>.
	/// </summary>
	/// <param name="definition"></param>
	/// <returns></returns>
	public Node AddNode( NodeDefinition definition ) => ActionGraph.AddNode( definition, this );

	internal Property GetOrCreateProperty( string name )
	{
		if ( _properties.TryGetValue( name, out var property ) )
			return property;

		_properties.Add( name, property = new Property
		{
			Node = this,
			Name = name
		} );
		property.UpdateDefinition( -1, PropertyDefinition.Missing( name ), null );
		return property;
	}

	internal Input GetOrCreateInput( string name )
	{
		if ( _inputs.TryGetValue( name, out var input ) )
			return input;

		_inputs.Add( name, input = new Input
		{
			Node = this,
			Name = name
		} );
		input.UpdateDefinition( -1, InputDefinition.Missing( name ), null );
		return input;
	}

	internal Output GetOrCreateOutput( string name )
	{
		if ( _outputs.TryGetValue( name, out var output ) )
			return output;

		_outputs.Add( name, output = new Output
		{
			Node = this,
			Name = name
		} );
		output.UpdateDefinition( -1, OutputDefinition.Missing( name ), null );
		return output;
	}

	/// <summary>
	/// Marks this node as dirty, meaning it needs to be updated.
	/// </summary>
	/// <remarks>
	/// This also clears any stored serialization model, since the serialized node will definitely be invalid.
	/// </remarks>
	public void MarkDirty()
	{
		if ( !ActionGraph.IsDeserializing )
		{
			// the source becomes invalid once we modify the node
			_sourceModel = null;
		}

		ActionGraph.MarkDirty( this );
	}

	/// <summary>
	/// Removes this node from the graph, removes all links, and removes child nodes recursively.
	/// </summary>
	public void Remove()
	{
		if ( !IsValid )
			return;

		ActionGraph.MarkDirty( this );
		ActionGraph.RemoveNode( this );
	}

	internal void AddChildInternal( Node child )
	{
		_children.Add( child );
	}

	internal void RemoveChildInternal( Node child )
	{
		_children.Remove( child );
	}

	public override string ToString() => $"({Id}:{Definition})";

	// The properties here should always be deserializable, but may not be the same as the actual node.
	internal NodeBinding DefaultBinding { get; }
	private NodeBinding? _deserializationSafeBinding;
	internal NodeBinding DeserializationSafeBinding => _deserializationSafeBinding ??= Definition.Bind( BindingSurface.FromNodeDeserializationSafe( this ) );

	public NodeBinding Binding { get; private set; }
	private NodeModel? _sourceModel;

	/// <summary>
	/// Update the node's underlying node definition, for example if the node definition itself has changed.
	/// Keeps the node's passed/forwarded inputs.
	/// </summary>
	/// <remarks>
	/// Missing parameter definitions will be created as placeholders with the name of the parameter,
	/// and with the type determined upon deserialization, where possible.
	/// </remarks>
	public void UpdateParameters() => UpdateParameters( true );

	public NodeKind Kind { get; private set; }

	internal IReadOnlyList<ValidationMessage>? LastUpdateParametersMessages { get; private set; }

	private void UpdateParameters<T, TDef>( Dictionary<string, T> parameters, IReadOnlyCollection<TDef> definitions,
		Func<T, bool>? shouldKeepMissing = null, Func<string, TDef>? createMissing = null, List<ValidationMessage>? outMessages = null )
		where T : Parameter<TDef>, new()
		where TDef : class, IParameterDefinition
	{
		// remove all parameters that are no longer defined
		foreach ( var (name, parameter) in parameters.ToArray() )
		{
			if ( definitions.Any( x => x.Name == name ) )
				continue;

			if ( shouldKeepMissing?.Invoke( parameter ) is true )
				parameter.UpdateDefinition( -1, createMissing!( name ), outMessages );
			else
			{
				parameter.Removed();
				_ = parameters.Remove( name );
			}
		}

		// add or update existing parameters in the order defined
		var i = 0;

		foreach ( var definition in definitions )
		{
			if ( !parameters.TryGetValue( definition.Name, out var parameter ) )
				parameters.Add( definition.Name, parameter = new T { Node = this, Name = definition.Name } );

			parameter.UpdateDefinition( i++, definition, outMessages );
		}
	}

	private IMessageContext GetMessageContext( IParameterDefinition? paramDef ) => paramDef switch
	{
		PropertyDefinition p => GetOrCreateProperty( p.Name ),
		InputDefinition p => GetOrCreateInput( p.Name ),
		OutputDefinition p => GetOrCreateOutput( p.Name ),
		null => this,
		_ => throw new ArgumentException( $"Unsupported parameter definition '{paramDef}'.", nameof( paramDef ) )
	};

	/// <summary>
	/// Set parameters on this node and create constant links as necessary.
	/// </summary>
	/// <param name="properties"></param>
	/// <param name="inputs"></param>
	public void SetParameters( IReadOnlyDictionary<string, object?>? properties = null, IReadOnlyDictionary<string, object?>? inputs = null )
	{
		if ( properties is not null )
		{
			foreach ( var (name, value) in properties )
				GetOrCreateProperty( name ).Value = value;
		}

		if ( inputs is not null )
		{
			foreach ( var (name, value) in inputs )
				GetOrCreateInput( name ).Value = value;
		}

		UpdateParameters();
	}

	/// <summary>
	/// Update the node's underlying node definition, for example if the node definition itself has changed.
	/// </summary>
	/// <param name="keepMissing">
	/// Determines if missing parameters should be kept. When <c>true</c>, missing parameters that are linked or have values will be preserved as missing placeholders instead of being removed.
	/// </param>
	/// <param name="outMessages">
	/// Optional list to populate with validation messages generated during the update. Includes binding errors and parameter-specific messages (e.g., type mismatches, missing values).
	/// </param>
	/// <remarks>
	/// Includes any parameters missing their respective definitions, and fixes as many connections as possible.
	/// </remarks>
	internal bool UpdateParameters( bool keepMissing, List<ValidationMessage>? outMessages = null )
	{
		var oldMessageCount = outMessages?.Count ?? 0;

		try
		{
			Binding = Definition.Bind( BindingSurface.FromNode( this ) );
		}
		catch ( Exception ex )
		{
			outMessages?.Add( ValidationMessage.UnhandledException( this, ex ) );
			Binding = DefaultBinding;
		}

		Kind = Binding.Kind;

		_formattedDisplayInfo = null;
		_deserializationSafeBinding = null;

		outMessages?.AddRange( Binding.Messages
			.Select( x => new ValidationMessage( GetMessageContext( x.Context ), x.Level, x.Value, x.UserData ) ) );

		// if obsolete, add the given obsolete message
		if ( Binding.Attributes.OfType<ObsoleteAttribute>().FirstOrDefault() is { } obsolete )
			outMessages?.Add( ValidationMessage.Obsolete( this, obsolete ) );

		UpdateParameters( _properties, Binding.Properties, _ => keepMissing, PropertyDefinition.Missing, outMessages );
		UpdateParameters( _inputs, Binding.Inputs, x => keepMissing || x.IsLinked, InputDefinition.Missing, outMessages );
		UpdateParameters( _outputs, Binding.Outputs, x => keepMissing || x.IsLinked, OutputDefinition.Missing, outMessages );

		if ( outMessages is null )
			LastUpdateParametersMessages = null;
		else
		{
			LastUpdateParametersMessages = outMessages.Count > oldMessageCount
				? [.. outMessages.Skip( oldMessageCount )]
				: [];
		}

		return true;
	}

	internal static Node Deserialize( ActionGraph action, NodeModel model,
		IReadOnlyDictionary<string, JsonNode?>? defaults, JsonSerializerOptions? options )
	{
		var definition = action.NodeLibrary.Get( model.Type ) ?? action.NodeLibrary.GetMissing( model.Type );
		var parent = model.ParentId is { } id ? action.Nodes[id] : null;
		var node = new Node( action, model.Id, definition, parent );
		node.Deserialize( model, defaults, options );
		parent?.AddChildInternal( node );
		return node;
	}

	internal void Deserialize( NodeModel model, IReadOnlyDictionary<string, JsonNode?>? defaults, JsonSerializerOptions? options )
	{
		_sourceModel = model;

		foreach ( var (_, property) in Properties )
		{
			property.Value = null;
		}

		var properties = model.Properties;

		// apply default properties
		if ( defaults is not null )
		{
			var exposedPrefix = $"${model.Id}.";

			var exposed = defaults
				.Where( x => x.Key.StartsWith( exposedPrefix, StringComparison.Ordinal ) )
				.Select( x =>
				{
					var str = x.Key;
					var start = exposedPrefix.Length;
					return (Name: str[start..], Value: x.Value);
				} )
				.ToArray();

			if ( exposed.Length != 0 )
			{
				properties = properties?.Deserialize<JsonObject>() ?? new();

				foreach ( var (name, value) in exposed )
				{
					properties[name] = value;
				}

				_sourceModel = _sourceModel with { Properties = properties };
			}
		}

		// Deserialize properties one at a time
		if ( properties is not null )
		{
			// First pass uses the default binding's property types
			foreach ( var (name, value) in properties )
			{
				var definitionType = DefaultBinding.Properties.FirstOrDefault( x => x.Name == name )?.Type;
				if ( definitionType is null ) continue;

				var obj = value.DeserializeExpected( definitionType, options );
				if ( obj is Variable { Name: var varName } )
				{
					obj = ActionGraph.Variables.TryGetValue( varName, out var variable ) ? variable : null;
				}
				GetOrCreateProperty( name ).Value = obj;
			}

			UpdateParameters();

			// Then deserialize properties on top
			foreach ( var (name, value) in properties )
			{
				var property = GetOrCreateProperty( name );

				var definitionType = DeserializationSafeBinding.Properties.FirstOrDefault( x => x.Name == name )?.Type;

				var obj = value.DeserializeExpected( definitionType, options );
				if ( obj is Variable { Name: var varName } )
				{
					obj = ActionGraph.Variables.TryGetValue( varName, out var variable ) ? variable : null;
				}
				property.Value = obj;
			}
		}

		UserData.Clear();

		if ( model.UserData is not null )
		{
			foreach ( var (name, value) in model.UserData )
			{
				UserData[name] = value is null ? null : JsonSerializer.Deserialize<JsonNode>( value, options );
			}
		}

		UpdateParameters();
		MarkDirty();
	}

	internal NodeModel Serialize( JsonSerializerOptions? options )
	{
		if ( _sourceModel is not null )
		{
			var result = _sourceModel with
			{
				Id = Id,
				Properties = JsonSerializer.Deserialize<JsonObject>( _sourceModel.Properties, (JsonSerializerOptions?)null ),
				UserData = UserData.Count > 0 ? JsonSerializer.Deserialize<JsonObject>( UserData ) : null,
			};

			// replace with source model if nothing was changed
			return result;
		}

		var properties = Properties.Select( x => (Property: x.Value, Value: x.Value.Value ?? (x.Value.Definition.AlwaysSerialize ? x.Value.Definition.Default : null) ) )
			.Where( x => x.Value is not null )
			.OrderBy( x => x.Property.Name );

		return new NodeModel( Id, Definition.Identifier, Parent?.Id,
			Properties switch
			{
				var x when x.All( x => x.Value.Value is null && !x.Value.Definition.AlwaysSerialize ) => null,
				_ => new JsonObject( properties
					.Select( x => new KeyValuePair<string, JsonNode?>( x.Property.Name, JsonExtensions.SerializeExpected( x.Value, x.Property.DeserializationSafeType, options ) ) ) )
			},
			UserData.Count > 0 ? UserData : null );
	}

	/// <summary>
	/// Collapses the common elements between <see cref="NodeDefinition.Properties"/>,
	/// <see cref="NodeDefinition.Inputs"/>, and <see cref="NodeDefinition.Outputs"/>.
	/// </summary>
	/// <typeparam name="T"></typeparam>
	public abstract class Parameter<T> : IParameter
		where T : class, IParameterDefinition
	{
		public Node Node { get; init; } = null!;
		public string Name { get; init; } = null!;
		public T Definition { get; private set; } = null!;
		public bool IsMissing => Definition?.IsMissing ?? true;

		public int Index { get; private set; }

		ActionGraph IMessageContext.ActionGraph => Node.ActionGraph;
		IMessageContext IMessageContext.Parent => Node;
		public string StackTraceIdentifier => $"{Node.StackTraceIdentifier}.{GetType().Name}[{Name}]";

		IParameterDefinition IParameter.Definition => Definition;
		public Type Type => Definition.Type;
		public DisplayInfo Display => Definition.Display;
		public IReadOnlyCollection<Attribute> Attributes => Definition?.Attributes ?? ImmutableArray<Attribute>.Empty;

		// when the value is no longer present
		internal void Removed()
		{
			OnRemoved();
		}

		internal virtual void OnRemoved()
		{
		}

		internal void UpdateDefinition( int index, T definition, List<ValidationMessage>? outMessages )
		{
			var oldDefinition = Definition;
			Index = index;
			Definition = definition;

			if ( Definition.IsMissing )
			{
				outMessages?.Add( ValidationMessage.MissingParameter( this ) );
			}

			if ( oldDefinition is not null )
			{
				try
				{
					OnUpdateDefinition( oldDefinition, definition, outMessages );
				}
				catch ( Exception ex )
				{
					outMessages?.Add( ValidationMessage.UnhandledException( this, ex ) );
				}
			}
		}

		internal abstract void OnUpdateDefinition( T oldDefinition, T newDefinition, List<ValidationMessage>? outMessages );

		public override string ToString() => $"{Node}.{Name}";
	}

	/// <summary>
	/// A parameter with a <see cref="Value"/> that can be set directly.
	/// It can't be linked to unless it's an input.
	/// </summary>
	public class Property : Parameter<PropertyDefinition>, IComparable<Property>
	{
		private object? _value;

		public bool IsVariable => Type == typeof( Variable );

		public object? Value
		{
			get => _value;
			set
			{
				if ( _value == value )
					return;

				_value = value;
				OnValueChanged();
			}
		}

		internal string GraphInputName => $"${Node.Id}.{Name}";

		internal bool IsConstantLinkSource => Node.Parent is not null
			&& Node.Definition == Node.NodeLibrary.Constant;

		internal bool CanCacheValue => Node.NodeLibrary.CanCacheType( Type )
			&& (Value is null || Node.NodeLibrary.CanCacheType( Value.GetType() ));

		internal Type? DeserializationSafeType
		{
			get
			{
				if ( IsConstantLinkSource )
				{
					// Prefer the more specialized input definition type for constants, since they may be more specific
					if ( Node.Links.FirstOrDefault() is { } link )
					{
						var inputs = link.Target.Node.DeserializationSafeBinding;
						var input = inputs.Inputs.FirstOrDefault( x => x.Name == link.Target.Name );

						return input is null ? null
							: link.IsArrayElement ? input.ElementType
							: input.Type;
					}
				}

				return Node.DeserializationSafeBinding.Properties.FirstOrDefault( x => x.Name == Name )?.Type;
			}
		}

		int IComparable<Property>.CompareTo( Property? other )
		{
			if ( ReferenceEquals( this, other ) ) return 0;
			if ( other is null ) return 1;

			var nodeCompare = ((IComparable<Node>)Node).CompareTo( other.Node );
			if ( nodeCompare != 0 ) return nodeCompare;

			return Index - other.Index;
		}

		internal void OnValueChanged()
		{
			Node.MarkDirty();
		}

		/// <summary>
		/// Attempt to get the resulting value of this pin, either from the value,
		/// or the property definition's default.
		/// </summary>
		/// <param name="value">The resulting value, or null if the operation failed.</param>
		/// <returns></returns>
		public bool TryGetValue( [NotNullWhen( true )] out object? value )
		{
			if ( Value is not null )
			{
				value = Value;
				return true;
			}

			if ( !Definition.IsRequired )
			{
				value = Definition.Default;
				return true;
			}

			value = null;
			return false;
		}

		private static Exception MissingRequiredValue() => new( "Missing required value." );

		/// <summary>
		/// Performs the same function as <see cref="TryGetValue"/>.
		/// </summary>
		/// <returns></returns>
		/// <exception cref="Exception"></exception>
		public object? GetValueOrDefault()
		{
			return TryGetValue( out var value ) ? value : throw MissingRequiredValue();
		}

		/// <summary>
		/// Performs the same function as <see cref="TryGetValue"/>.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <returns></returns>
		/// <exception cref="Exception"></exception>
		public T? GetValueOrDefault<T>()
		{
			return !TryGetValue( out var value )
				? throw MissingRequiredValue()
				: value is T t ? t
				: value is null ? default
				: throw MissingRequiredValue();
		}

		internal override void OnUpdateDefinition( PropertyDefinition oldDefinition, PropertyDefinition newDefinition, List<ValidationMessage>? outMessages )
		{
			if ( Value is not null && !Value.GetType().IsAssignableToExtended( Type, true ) )
			{
				outMessages?.Add( ValidationMessage.TypeMismatch( this, Type, Value.GetType() ) );
			}

			if ( newDefinition.IsRequired && Value is null )
			{
				outMessages?.Add( ValidationMessage.MissingValue( this ) );
			}
		}
	}

	/// <summary>
	/// Represents an input parameter on a node, which can be either linked or a constant.
	/// Single purpose; but can be tested against every possible output available to generate a list of errors.
	/// </summary>
	public class Input : Parameter<InputDefinition>, IComparable<Input>
	{
		private List<Link>? _linkList;
		private Link? _linkSingle;

		public bool IsArray => Type.IsArray;
		public bool IsSignal => Definition.IsSignal;
		public bool IsPrimarySignal => Definition.IsPrimarySignal;
		public bool IsTarget => Definition.IsTarget;

		/// <summary>
		/// True when this input has links, including in an array.
		/// </summary>
		public bool IsLinked => _linkSingle is not null || _linkList is { Count: > 0 };
		public Type? SourceType => _linkSingle?.Type ?? (_linkList is not null ? Type : null);

		/// <summary>
		/// The single backing link source for this value, otherwise null.
		/// </summary>
		public Link? Link => _linkSingle;

		/// <summary>
		/// An array of links for a link array, otherwise null.
		/// Use <see cref="Links"/> for compatibility.
		/// </summary>
		public IReadOnlyList<Link>? LinkArray => _linkList;

		/// <summary>
		/// All link sources, whether for a link array (including an empty array), or for a single input parameter.
		/// Array inputs can have no links specified, and thus be effectively null.
		/// </summary>
		public IEnumerable<Link> Links => LinkArray ?? (Link is { } link ? [link] : Enumerable.Empty<Link>());

		public Type ElementType => Type.IsArray ? Type.GetElementType()! : Type;

		/// <summary>
		/// If the provided value is constant(s), gets or sets the value.
		/// If nothing is linked, then this value is null.
		/// Setting the value links the input to a constant holding the new value.
		/// </summary>
		public object? Value
		{
			get => _linkSingle?.Source is { Node: { Definition: var def } node }
				&& def == Node.NodeLibrary.Constant
				? node.Properties.Value.Value : null;
			set => SetLink( new Constant( value ) );
		}

		int IComparable<Input>.CompareTo( Input? other )
		{
			if ( ReferenceEquals( this, other ) ) return 0;
			if ( other is null ) return 1;

			var nodeCompare = ((IComparable<Node>)Node).CompareTo( other.Node );
			if ( nodeCompare != 0 ) return nodeCompare;

			var nameCompare = string.Compare( Name, other.Name, StringComparison.Ordinal );
			return nameCompare != 0 ? nameCompare : Index - other.Index;
		}

		internal override void OnRemoved()
		{
			ClearLinks();
		}

		internal override void OnUpdateDefinition( InputDefinition oldDefinition, InputDefinition newDefinition, List<ValidationMessage>? outMessages )
		{
			foreach ( var link in Links )
			{
				link.Validate( outMessages );
			}

			if ( !newDefinition.IsRequired )
			{
			}
			else if ( _linkSingle is not null || _linkList is not null )
			{
			}
			else if ( IsTarget && Node.ActionGraph.TargetOutput is { } output && output.Type.IsAssignableToExtended( Type, false ) )
			{
			}
			else
			{
				outMessages?.Add( ValidationMessage.MissingValue( this ) );
			}
		}

		public int IndexOfLink( Link link ) => _linkList?.IndexOf( link ) ?? -1;

		/// <summary>
		/// Remove all links attached to this input.
		/// This can have additional effects on the action graph if, for example, the only signal link is removed.
		/// </summary>
		public void ClearLinks()
		{
			foreach ( var link in Links.ToArray() )
				Node.ActionGraph.RemoveLink( link );
		}

		/// <inheritdoc cref="ActionGraph.SetLink(Node.Input, ILinkSource, int?)"/>
		public Link? SetLink( ILinkSource source ) => Node.ActionGraph.SetLink( this, source );

		/// <inheritdoc cref="ActionGraph.SetLink(Node.Input, ILinkSource, int?)"/>
		public Link? SetLink( ILinkSource source, int index ) => Node.ActionGraph.SetLink( this, source, index );

		internal Link? SetLinkSafe( ILinkSource source, int index )
		{
			if ( LinkArray is null )
			{
				SetLinks( Enumerable.Range( 0, index ).Select( _ => Constant.Null ).Cast<ILinkSource>().ToArray() );
			}
			else
			{
				while ( LinkArray.Count < index )
					_ = InsertLink( Constant.Null, LinkArray.Count );
			}

			return SetLink( source, index );
		}

		public Link? InsertLink( ILinkSource source, int index ) => Node.ActionGraph.InsertLink( this, source, index );
		public IReadOnlyList<Link> SetLinks( params ILinkSource[] sources ) => Node.ActionGraph.SetLinks( this, sources );
		public IReadOnlyList<Link> SetLinks( IReadOnlyList<ILinkSource> sources ) => Node.ActionGraph.SetLinks( this, sources );

		internal void SetLinkInternal( Link? link )
		{
			if ( ReferenceEquals( _linkSingle, link ) ) return;

			_linkSingle = link;
			_linkList = null;
			Node.MarkDirty();
		}

		internal void SetLinksInternal( IEnumerable<Link> links )
		{
			_linkSingle = null;
			_linkList ??= [];
			_linkList.Clear();
			_linkList.AddRange( links );
			Node.MarkDirty();
		}

		internal void InsertLinkInternal( Link link, int index )
		{
			_linkSingle = null;
			_linkList ??= [];
			_linkList.Insert( Math.Clamp( index, 0, _linkList.Count ), link );
			Node.MarkDirty();
		}

		internal void SetLinkInternal( Link link, int index )
		{
			_linkList![index] = link;
			Node.MarkDirty();
		}

		internal void RemoveLinkInternal( Link link )
		{
			if ( ReferenceEquals( _linkSingle, link ) )
			{
				_linkSingle = null;
				Node.MarkDirty();
				return;
			}

			if ( _linkList is null || !_linkList.Remove( link ) )
				return;

			Node.MarkDirty();

			if ( _linkList.Count == 0 )
				_linkList = null;
		}
	}

	/// <summary>
	/// Represents an output parameter on a node, which can be linked to by an input.
	/// Does NOT have a value, since these are ephemeral values evaluated dynamically at run time.
	/// </summary>
	public class Output : Parameter<OutputDefinition>, ILinkSource, IComparable<Output>
	{
		private readonly HashSet<Link> _links = new();

		public bool IsSignal => Definition.IsSignal;
		public bool IsPrimarySignal => Definition.IsPrimarySignal;
		internal bool InvokesAsync { get; set; }

		/// <summary>
		/// All references to this output, i.e. node inputs that are retrieving data from this output
		/// including array inputs, graph outputs, etc.
		/// </summary>
		public IReadOnlySet<Link> Links => _links;

		/// <summary>
		/// An output is provided by another output when it belongs to the same node and its definition is provided by the other's definition.
		/// </summary>
		/// <param name="output"></param>
		/// <returns></returns>
		public bool IsProvidedBy( Output output ) => Node == output.Node && Definition.IsProvidedBy( output.Definition );

		/// <summary>
		/// Returns true if at least one link exists that references this output.
		/// </summary>
		public bool IsLinked => _links.Count > 0;

		int IComparable<Output>.CompareTo( Output? other )
		{
			if ( ReferenceEquals( this, other ) ) return 0;
			if ( other is null ) return 1;

			var nodeCompare = ((IComparable<Node>)Node).CompareTo( other.Node );
			if ( nodeCompare != 0 ) return nodeCompare;

			return Index - other.Index;
		}

		Output ILinkSource.GetOutput( Input target )
		{
			return this;
		}

		bool ILinkSource.Equals( Output output )
		{
			return ReferenceEquals( this, output );
		}

		internal override void OnUpdateDefinition( OutputDefinition oldDefinition, OutputDefinition newDefinition, List<ValidationMessage>? outMessages )
		{
			// only dirty linked nodes when the type changed
			if ( oldDefinition.Type == newDefinition.Type )
				return;

			foreach ( var link in Links )
			{
				link.Target.Node.MarkDirty();
			}
		}

		internal void AddLinkInternal( Link link )
		{
			_links.Add( link );
			Node.MarkDirty();
		}

		internal void RemoveLinkInternal( Link link )
		{
			_links.Remove( link );
			Node.MarkDirty();
		}

		internal IEnumerable<(Input Target, IEnumerable<Link> Accumulated)> CollectConnectedInputs()
		{
			var result = new List<(Input Target, IEnumerable<Link> Accumulated)>();
			var noOp = Node.ActionGraph.NodeLibrary.NoOperation;

			foreach ( var link in Links )
			{
				var links = new[] { link };

				if ( link.Target.Node.Definition == noOp )
				{
					result.AddRange( link.Target.Node.Outputs.Values.First().CollectConnectedInputs()
						.Select( x => (x.Item1, links.Concat( x.Item2 )) ) );
				}
				else
				{
					result.Add( (link.Target, links) );
				}
			}

			return result;
		}
	}

	public interface IParameter : IMessageContext
	{
		Node Node { get; }
		string Name { get; }
		int Index { get; }
		IParameterDefinition Definition { get; }
		Type Type { get; }
		DisplayInfo Display { get; }
		IReadOnlyCollection<Attribute> Attributes { get; }
	}
}
