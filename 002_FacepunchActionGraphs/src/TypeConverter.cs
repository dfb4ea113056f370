/*
 * Converts Type values to JSON and back by breaking each type into a small model record. Arrays,
 * constructed generics and nested types are described in terms of other Type values, and any other
 * type becomes a string identifier supplied by the ITypeLoader. When the options include this
 * converter, those Type members go back through it, so a type is broken down until every leaf is a
 * simple identifier. Simple identifiers are written as bare JSON strings and everything else as a
 * tagged object. Reading reverses these steps, and any failure while rebuilding the type yields
 * null.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Facepunch.ActionGraphs;

/// <summary>
/// A converter for types, capable of serializing and deserializing .NET types.
/// </summary>
public sealed class TypeConverter : 
	JsonConverter<Type>
{
	public TypeConverter( ITypeLoader typeLoader )
	{
		TypeLoader = typeLoader;
	}

	/// <summary>
	/// The <see cref="ITypeLoader"/> being used for serialization.
	/// </summary>
	public ITypeLoader TypeLoader { get; }

	/// <summary>
	/// The order of the checks matters: a constructed nested generic such as Outer.Inner&lt;int&gt;
	/// has a DeclaringType but is caught by the generic branch first, becoming
	/// GenericTypeModel(Outer+Inner`1, [int]).
	/// </summary>
	private TypeModel Serialize( Type type )
	{
		if ( type.IsArray )
		{
			var rank = type.GetArrayRank();
			var elementType = type.GetElementType()!;

			// Rank 1 is stored as null, so int[] becomes (int, null) while int[,] becomes (int,
			// 2), matching how MakeArrayType reads the rank back.
			return new ArrayTypeModel( elementType, rank == 1 ? null : rank );
		}
		else if ( type.IsConstructedGenericType )
		{
			return new GenericTypeModel( type.GetGenericTypeDefinition(), type.GetGenericArguments() );
		}
		else if ( type.DeclaringType is not null )
		{
			// Only the simple name is stored, and the declaring type is serialized as a Type in
			// its own right, so deeper nesting is recorded one level at a time.
			return new NestedTypeModel( type.DeclaringType, type.Name );
		}
		else if ( type.IsPointer || type.IsByRef )
		{
			throw new NotSupportedException();
		}
		
		return new SimpleTypeModel( TypeLoader.TypeToIdentifier( type ) );
	}

	private Type Deserialize( TypeModel model )
	{
		switch ( model )
		{
			// Every case hands the model's parts to the type loader, so a custom ITypeLoader
			// controls how each piece is resolved.
			case SimpleTypeModel { Identifier: var identifier }:
				return TypeLoader.TypeFromIdentifier( identifier );

			case NestedTypeModel { DeclaringType: var declaringType, Name: var name }:
				return TypeLoader.GetNestedType( declaringType, name );

			case ArrayTypeModel { ElementType: var elementType, Rank: var rank }:
				return TypeLoader.MakeArrayType( elementType, rank );

			case GenericTypeModel { ElementType: var elementType, TypeArguments: var typeArguments }:
				return TypeLoader.MakeGenericType( elementType, typeArguments );

			default:
				throw new NotSupportedException();
		}
	}

	/// <inheritdoc />
	public override Type? Read( ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options )
	{
		TypeModel model;

		switch ( reader.TokenType )
		{
		case JsonTokenType.Null:
			reader.Read();
			return null;

		// Legacy support, try to parse as a string.
		case JsonTokenType.String:
			{
				// A bare string is taken as a simple identifier, which is also what Write emits
				// for simple types.
				model = new SimpleTypeModel( JsonSerializer.Deserialize<string>( ref reader, options ) );
				break;
			}

		default:
			{
				// The object form is read by its type tag, and its Type-valued members are read
				// recursively.
				model = JsonSerializer.Deserialize<TypeModel>( ref reader, options );
				break;
			}
		}

		// Errors from loading, such as a missing assembly or type or invalid generic arguments,
		// are turned into a null result.
		try
		{
			return Deserialize( model );
		}
		catch
		{
			return null;
		}
	}

	/// <inheritdoc />
	public override void Write( Utf8JsonWriter writer, Type value, JsonSerializerOptions options )
	{
		var model = Serialize( value );

		// Compatibility path, if it's a simple type, serialize it as a string.
		if ( model is SimpleTypeModel { Identifier: var identifier } )
		{
			writer.WriteStringValue( identifier );
		}
		else
		{
			JsonSerializer.Serialize( writer, model, options );
		}
	}

	/// <summary>
	/// The tag stored in each object picks which record is built on reading, so renaming these
	/// strings makes previously written data unreadable.
	/// </summary>
	[JsonDerivedType( typeof(SimpleTypeModel), "Simple" )]
	[JsonDerivedType( typeof(NestedTypeModel), "Nested" )]
	[JsonDerivedType( typeof(ArrayTypeModel), "Array" )]
	[JsonDerivedType( typeof(GenericTypeModel), "Generic" )]
	private abstract record TypeModel;

	private record SimpleTypeModel( string Identifier ) : TypeModel;

	private record NestedTypeModel( Type DeclaringType, string Name ) : TypeModel;

	/// <summary>
	/// A null Rank stands for a single-dimension vector type.
	/// </summary>
	private record ArrayTypeModel( Type ElementType, int? Rank = null ) : TypeModel;

	private record GenericTypeModel( Type ElementType, Type[] TypeArguments ) : TypeModel;
}
