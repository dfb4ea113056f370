/*
 * Represents a named, typed variable of an action graph, holding a default value and free-form
 * user data. Changing the name, type or default marks the nodes that reference the variable dirty,
 * and renames are checked for uniqueness and reported back to the graph. Serialization prefers the
 * raw JSON the variable was loaded from; setting Type or DefaultValue discards it, so a type that
 * failed to load is written back as it was read. Deserialization records the latest failure
 * instead of throwing, and Validate reports it along with a default of the wrong type.
 * VariableConverter writes a variable reference as its name alone.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Facepunch.ActionGraphs;

/// <summary>
/// Used to represent a value in an <see cref="ActionGraph"/>.
/// </summary>
[JsonConverter(typeof(VariableConverter))]
public class Variable : IActionGraphElement, IMessageContext, ILinkSource, IComparable<Variable>
{
	private object? _defaultValue;
	private string _name = null!;
	private Type _type = null!;
	/// <summary>
	/// Most recent error from Deserialize, reported by Validate; cleared when Type is set.
	/// </summary>
	private Exception? _deserializeException;
	/// <summary>
	/// Raw JSON read from the model; Serialize writes these in preference to re-serializing the
	/// live values.
	/// </summary>
	private JsonNode? _sourceDefaultValue;
	private JsonNode? _sourceType;

	/// <summary>
	/// Additional data attached to this variable.
	/// </summary>
	public JsonObject UserData { get; } = new();

	/// <summary>
	/// Creates a variable with no owning graph; members that go through ActionGraph, such as the
	/// Name setter and References, need a graph.
	/// </summary>
	internal Variable( string name, Type type )
	{
		ActionGraph = null!;
		_name = name;
		_type = type;
	}

	internal Variable( ActionGraph action, string name, Type? type = null )
	{
		ActionGraph = action;
		_name = name;
		// With no type given the variable is typed object, which is the starting type Deserialize
		// replaces.
		_type = type ?? typeof( object );
	}

	/// <summary>
	/// The name of this variable. Must be non-null and unique within an <see cref="ActionGraph"/>.
	/// </summary>
	public string Name
	{
		get => _name;
		set
		{
			// Assigning the current name returns early, so it is not rejected as a duplicate of
			// itself.
			if ( _name == value ) return;

			if ( ActionGraph!.Variables.ContainsKey( value ) )
			{
				throw new Exception( "A variable with that name already exists." );
			}

			var oldName = _name;
			_name = value;

			// The old name is passed because _name already holds the new one.
			ActionGraph.UpdateVariableName( this, oldName );

			MarkDirty();
		}
	}

	/// <summary>
	/// The .NET type of this variable's value.
	/// </summary>
	public Type Type
	{
		get => _type;
		set
		{
			if ( value == null ) 
			{
				throw new ArgumentNullException( nameof(value) );
			}

			if ( value == _type ) return;

			_type = value;
			// The stored raw type and default no longer match the new type, so Serialize
			// regenerates both from the live values.
			_sourceType = null;
			_sourceDefaultValue = null;
			_deserializeException = null;

			// Variables without a graph skip MarkDirty, which enumerates the graph's nodes.
			if ( ActionGraph is not null )
			{
				MarkDirty();
			}
		}
	}

	/// <summary>
	/// Default value for this variable.
	/// </summary>
	public object? DefaultValue
	{
		get => _defaultValue;
		set
		{
			// Object.Equals uses the value's own equality: assigning a boxed 5 over a boxed 5 does
			// nothing, while 5L over 5 counts as a change.
			if ( Equals( value, _defaultValue ) ) return;

			_defaultValue = value;
			_sourceDefaultValue = null;

			MarkDirty();
		}
	}

	/// <summary>
	/// Every node that references this variable.
	/// </summary>
	public IEnumerable<Node.Property> References =>
		ActionGraph.Nodes.Values
			.SelectMany( x => x.VariableReferences )
			.Where( x => x.Value == this );

	/// <inheritdoc />
	public ActionGraph ActionGraph { get; }

	IMessageContext IMessageContext.Parent => ActionGraph;

	public string StackTraceIdentifier =>
		$"{ActionGraph.StackTraceIdentifier}.Var[{Name}]";

	public bool IsValid { get; internal set; }

	int IComparable<Variable>.CompareTo( Variable? other )
	{
		if ( ReferenceEquals( this, other ) ) return 0;
		if ( other is null ) return 1;

		// Ordinal comparison, so "B" sorts before "a" because uppercase letters have lower code
		// points.
		return string.Compare( Name, other.Name, StringComparison.Ordinal );
	}

	Node.Output ILinkSource.GetOutput( Node.Input target )
	{
		// Linking goes through a variable node obtained from the target's node and returns its
		// Result output.
		return target.Node.AddVariableNode( this ).Outputs.Result;
	}

	bool ILinkSource.Equals( Node.Output output )
	{
		// An output stands for this variable only if it comes from a variable-definition node
		// whose Variable property is this exact instance.
		return output.Node.Definition == ActionGraph.NodeLibrary.Variable &&
		       output.Node.Properties.Variable.Value == this;
	}

	internal void MarkDirty()
	{
		foreach ( var reference in References )
		{
			reference.Node.MarkDirty();
		}
	}

	/// <summary>
	/// Completely removes this variable from the ActionGraph.
	/// </summary>
	public void Remove()
	{
		// When IsValid is false the call does nothing, so calling it again is harmless.
		if ( !IsValid ) return;

		ActionGraph.RemoveVariable( this );
	}

	internal void Validate( List<ValidationMessage> outMessages )
	{
		// A null default always passes; for example, type int with default "5" yields a
		// type-mismatch message.
		if ( _defaultValue is not null && !_type.IsInstanceOfType( _defaultValue ) )
		{
			outMessages.Add( ValidationMessage.TypeMismatch( this, _type, _defaultValue.GetType() ) );
		}

		if ( _deserializeException is not null )
		{
			outMessages.Add( new ValidationMessage( this, MessageLevel.Error, _deserializeException.Message ) );
		}
	}

	public override string ToString()
	{
		return Name;
	}

	internal VariableModel Serialize( JsonSerializerOptions options )
	{
		// Type and default use the raw source JSON when it was kept; a null default is written as
		// null and empty UserData is omitted.
		return new VariableModel(
			Name,
			_sourceType ?? JsonSerializer.SerializeToNode( Type, options ),
			_sourceDefaultValue ?? (_defaultValue is null ? null : JsonSerializer.SerializeToNode( DefaultValue, Type, options )),
			UserData.Count == 0 ? null : UserData );
	}

	internal static Variable Deserialize( ActionGraph actionGraph, VariableModel model, JsonSerializerOptions options )
	{
		var variable = new Variable( actionGraph, model.Name );
		variable.Deserialize( model, options );
		return variable;
	}

	internal void Deserialize( VariableModel model, JsonSerializerOptions options )
	{
		_sourceType = model.Type;
		_sourceDefaultValue = model.Default;

		// Grab the type first.

		try
		{
			// On success this goes through the Type setter, which discards the raw JSON stored
			// just above unless the loaded type equals the current one; on failure _type is set
			// directly, so _sourceType survives and is written back unchanged.
			Type = JsonSerializer.Deserialize<Type>( model.Type, options )
			       ?? throw new Exception( $"Unable to deserialize type '{model.Type}'." );
		}
		catch ( Exception e )
		{
			_deserializeException = e;
			// Falling back to object still lets the default be read below as a JsonElement.
			_type = typeof( object );
		}

		// Deserialize after determining type.

		try
		{
			DefaultValue = model.Default is null
				? null
				: JsonSerializer.Deserialize( model.Default, Type, options );
		}
		catch ( Exception e )
		{
			// If both steps fail, this overwrites the type error, so Validate reports only the
			// later one.
			_deserializeException = e;
		}

		// User data

		UserData.Clear();

		if ( model.UserData is not null )
		{
			// Deserialize<JsonNode> yields a fresh node not attached to the model's object, which
			// matters because a JsonNode can have only one parent.
			foreach ( var (key, value) in model.UserData )
			{
				UserData[key] = value is null
					? null
					: JsonSerializer.Deserialize<JsonNode>( value, options );
			}
		}
	}
}

internal class VariableConverter : JsonConverter<Variable>
{
	public override Variable? Read( ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options )
	{
		switch ( reader.TokenType )
		{
		case JsonTokenType.Null:
			reader.Read();
			return null;

		// Legacy support, try and parse the variable from its name.
		case JsonTokenType.String:
		{
			// Legacy name-only data gives a detached variable with a null graph and type, carrying
			// just the name.
			return new Variable( JsonSerializer.Deserialize<string>( ref reader, options )!, null! );
		}

		default:
			// Only null and string tokens are accepted; any object form throws here.
			throw new NotSupportedException();
		}
	}

	public override void Write( Utf8JsonWriter writer, Variable value, JsonSerializerOptions options )
	{
		// Writes the name alone, the same string form that Read accepts.
		writer.WriteStringValue( value.Name );
	}
}
