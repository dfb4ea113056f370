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
		throw new NotImplementedException();
	}

	protected override void OnWrite( Utf8JsonWriter writer, ActionGraph value, JsonSerializerOptions options )
	{
		throw new NotImplementedException();
	}
}
