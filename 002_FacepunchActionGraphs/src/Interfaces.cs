using System.Diagnostics.CodeAnalysis;
using System.Reflection;

namespace Facepunch.ActionGraphs;

/// <summary>
/// Common members of <see cref="PropertyDefinition"/>, <see cref="InputDefinition"/> and <see cref="OutputDefinition"/>.
/// </summary>
public interface IParameterDefinition
{
	string Name { get; }
	Type Type { get; }
	DisplayInfo Display { get; }
	bool IsMissing { get; }
	bool IsRequired { get; }
	IReadOnlyCollection<Attribute>? Attributes { get; }
}

/// <summary>
/// Something a <see cref="ValidationMessage"/> can refer to.
/// </summary>
public interface IMessageContext
{
	ActionGraph ActionGraph { get; }
	IMessageContext? Parent { get; }
	string StackTraceIdentifier { get; }
}

/// <summary>
/// A node or variable that belongs to an <see cref="ActionGraph"/>.
/// </summary>
public interface IActionGraphElement
{
	ActionGraph ActionGraph { get; }
}

/// <summary>
/// Something an input can be linked to: an output, a <see cref="Constant"/> or a <see cref="Variable"/>.
/// </summary>
public interface ILinkSource
{
	/// <summary>
	/// Gets the output to link to <paramref name="target"/>, creating a child node if needed.
	/// </summary>
	Node.Output GetOutput( Node.Input target );

	/// <summary>
	/// Is <paramref name="output"/> already what this source would link to?
	/// </summary>
	bool Equals( Node.Output output );
}

/// <summary>
/// A graph or node that nodes can be added to.
/// </summary>
public interface INodeContainer
{
	NodeLibrary NodeLibrary { get; }
	Node AddNode( NodeDefinition definition );
}

/// <summary>
/// Loads types and their members, and controls which of them graphs may access.
/// </summary>
public interface ITypeLoader
{
	/// <summary>
	/// Gets a serializable identifier for a simple type.
	/// </summary>
	string TypeToIdentifier( Type type );

	/// <summary>
	/// Gets a simple type from an identifier made by <see cref="TypeToIdentifier"/>.
	/// </summary>
	Type TypeFromIdentifier( string value );

	PropertyInfo? GetProperty( Type declaringType, string name );
	FieldInfo? GetField( Type declaringType, string name );
	bool CanRead( PropertyInfo property );
	bool CanWrite( PropertyInfo property );
	bool CanRead( FieldInfo field );
	bool CanWrite( FieldInfo field );
	IReadOnlyList<ConstructorInfo> GetConstructors( Type declaringType );
	IReadOnlyList<MethodInfo> GetMethods( Type declaringType, string name );
	Type? GetNestedType( Type declaringType, string name );
	Type? MakeArrayType( Type elementType, int? rank );
	Type? MakeGenericType( Type genericTypeDefinition, Type[] genericArguments );

	/// <summary>
	/// Can values of this type be cached by compiled graphs?
	/// </summary>
	bool CanCache( Type type );
}

/// <summary>
/// Loads graphs referenced by path, for example by <see cref="GraphNodeDefinition"/> nodes.
/// </summary>
public interface IGraphLoader
{
	ActionGraph? LoadGraph( string path );
}

/// <summary>
/// An <see cref="ActionGraph"/> exposed as a delegate.
/// </summary>
public interface IActionGraphDelegate
{
	Delegate Delegate { get; }
	Type DelegateType { get; }
	ActionGraph Graph { get; }

	/// <summary>
	/// Values for graph inputs and exposed properties that the delegate's parameters don't provide.
	/// </summary>
	IReadOnlyDictionary<string, object> Defaults { get; set; }
}

/// <summary>
/// Already loaded graphs, looked up by <see cref="ActionGraph.Guid"/> while deserializing.
/// </summary>
public interface IActionGraphCache
{
	bool TryGetValue( Guid id, [NotNullWhen( true )] out ActionGraph? cached );
}

/// <summary>
/// Where a graph being deserialized comes from.
/// </summary>
public interface ISourceLocation;
