/*
 * Tests the JSON converters that ExtendOptions adds with a DefaultTypeLoader. A Type is written so
 * that reading it back gives the same Type, and a type name that can't be loaded reads as null.
 * Objects keep their runtime type through a round trip. A value whose type can't be loaded reads
 * as an InvalidValue, which writes back exactly the JSON it came from.
 */
using Facepunch.ActionGraphs;

namespace Facepunch.ActionGraphs.Tests;

public class ConverterTests
{
	private static JsonSerializerOptions Options { get; } = new JsonSerializerOptions().ExtendOptions( new DefaultTypeLoader() );

	/// <summary>
	/// Each expected fragment marks the form used for that kind of type: a plain type is an
	/// assembly/type-name string, and the other kinds carry the tag Nested, Array or Generic.
	/// </summary>
	[Theory]
	[InlineData( typeof( int ), "\"System.Private.CoreLib/System.Int32\"" )]
	[InlineData( typeof( Node.Input ), "Nested" )]
	[InlineData( typeof( int[] ), "Array" )]
	[InlineData( typeof( string[,] ), "Array" )]
	[InlineData( typeof( Dictionary<string, List<Node.Output>> ), "Generic" )]
	public void TypeConverterRoundTripsTypes( Type type, string expected )
	{
		var json = JsonSerializer.Serialize( type, Options );

		Assert.Contains( expected, json );
		Assert.Equal( type, JsonSerializer.Deserialize<Type>( json, Options ) );
	}

	[Fact]
	public void TypeConverterReadsUnknownTypeAsNull()
	{
		Assert.Null( JsonSerializer.Deserialize<Type>( "\"NoSuchAssembly/Nope\"", Options ) );
	}

	public static TheoryData<object> MotleyValues => new()
	{
		1.5f, new[] { 1, 2 }, new object[] { 1.5f, typeof( int ) }
	};

	[Theory]
	[MemberData( nameof( MotleyValues ) )]
	public void ObjectConverterRoundTripsValues( object value )
	{
		var result = JsonSerializer.Deserialize<object>( JsonSerializer.Serialize( value, Options ), Options );

		Assert.Equal( value.GetType(), result!.GetType() );
		Assert.Equal( value, result );
	}

	[Fact]
	public void ObjectConverterKeepsValueOfUnknownTypeAsInvalid()
	{
		const string json = """{"$type":"Simple","Type":"NoSuchAssembly/Nope","Value":1}""";

		var invalid = Assert.IsType<InvalidValue>( JsonSerializer.Deserialize<object>( json, Options ) );

		Assert.Equal( json, JsonSerializer.Serialize<object>( invalid, Options ) );
	}
}
