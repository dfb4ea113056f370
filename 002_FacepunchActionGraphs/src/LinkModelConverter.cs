using System.Text.Json.Serialization;

namespace Facepunch.ActionGraphs;

/// <summary>
/// Reads and writes <see cref="LinkModel"/>s without a type discriminator: the kind of link follows from its keys.
/// </summary>
internal sealed class LinkModelConverter : JsonConverter<LinkModel>
{
	public override LinkModel? Read( ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options )
	{
		var obj = JsonSerializer.Deserialize<JsonObject>( ref reader, options )!;

		return obj["SrcId"] is not null ? obj.Deserialize<OutputLinkModel>( options )
			: obj["Variable"] is not null ? obj.Deserialize<VariableLinkModel>( options )
			: obj.Deserialize<ConstantLinkModel>( options );
	}

	public override void Write( Utf8JsonWriter writer, LinkModel value, JsonSerializerOptions options )
	{
		JsonSerializer.Serialize( writer, value, value.GetType(), options );
	}
}
