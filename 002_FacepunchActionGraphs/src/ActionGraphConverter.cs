namespace Facepunch.ActionGraphs;

/// <summary>
/// Reads and writes an <see cref="ActionGraph"/> as an <see cref="ActionGraphModel"/>, upgrading older models when read.
/// </summary>
internal sealed class ActionGraphConverter : ExtendedJsonConverter<ActionGraph>
{
	public ActionGraphConverter( GetNodeLibraryDelegate getNodeLibrary )
		: base( getNodeLibrary ) { }

	protected override ActionGraph OnRead( ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options )
	{
		var model = JsonExtensions.DeserializeActionGraphModel( ref reader, NodeLibrary, options );

		return ActionGraph.Load( model, ActionGraph.SerializationOptions, NodeLibrary, options );
	}

	protected override void OnWrite( Utf8JsonWriter writer, ActionGraph value, JsonSerializerOptions options )
	{
		JsonSerializer.Serialize( writer, value.Serialize( null, options ), options );
	}
}
