using System.Text.Json.Serialization;

namespace Facepunch.ActionGraphs;

/// <summary>
/// Reads and writes an <see cref="InputDefinition"/> as an <see cref="ActionGraphInputModel"/>.
/// </summary>
public sealed class InputDefinitionConverter : JsonConverter<InputDefinition>
{
	public override InputDefinition? Read( ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options )
	{
		throw new NotImplementedException();
	}

	public override void Write( Utf8JsonWriter writer, InputDefinition value, JsonSerializerOptions options )
	{
		throw new NotImplementedException();
	}
}

/// <summary>
/// Reads and writes an <see cref="OutputDefinition"/> as an <see cref="ActionGraphOutputModel"/>.
/// </summary>
public sealed class OutputDefinitionConverter : JsonConverter<OutputDefinition>
{
	public override OutputDefinition? Read( ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options )
	{
		throw new NotImplementedException();
	}

	public override void Write( Utf8JsonWriter writer, OutputDefinition value, JsonSerializerOptions options )
	{
		throw new NotImplementedException();
	}
}
