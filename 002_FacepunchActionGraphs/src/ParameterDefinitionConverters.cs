/*
 * Stores input and output definitions in JSON by way of intermediate model records: reading parses
 * the model and hands it to the definition's static Deserialize, and writing turns the definition
 * into its model with Serialize. The same options reach both steps, so converters registered there
 * also apply inside the model.
 */
using System.Text.Json.Serialization;

namespace Facepunch.ActionGraphs;

/// <summary>
/// Reads and writes an <see cref="InputDefinition"/> as an <see cref="ActionGraphInputModel"/>.
/// </summary>
public sealed class InputDefinitionConverter : JsonConverter<InputDefinition>
{
	public override InputDefinition? Read( ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options )
	{
		// The whole model object is read first, and only then is the definition built from it.
		return InputDefinition.Deserialize( JsonSerializer.Deserialize<ActionGraphInputModel>( ref reader, options )!, options );
	}

	public override void Write( Utf8JsonWriter writer, InputDefinition value, JsonSerializerOptions options )
	{
		JsonSerializer.Serialize( writer, value.Serialize( options ), options );
	}
}

/// <summary>
/// Reads and writes an <see cref="OutputDefinition"/> as an <see cref="ActionGraphOutputModel"/>.
/// </summary>
public sealed class OutputDefinitionConverter : JsonConverter<OutputDefinition>
{
	public override OutputDefinition? Read( ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options )
	{
		// Mirrors the input read, using the output model instead.
		return OutputDefinition.Deserialize( JsonSerializer.Deserialize<ActionGraphOutputModel>( ref reader, options )!, options );
	}

	public override void Write( Utf8JsonWriter writer, OutputDefinition value, JsonSerializerOptions options )
	{
		JsonSerializer.Serialize( writer, value.Serialize( options ), options );
	}
}
