using System.Text.Json.Serialization;

namespace Facepunch.ActionGraphs;

/// <summary>
/// Creates converters for <see cref="ActionGraphDelegate{T}"/> and <see cref="IActionGraphDelegate"/>, which write
/// the graph together with its <see cref="IActionGraphDelegate.Defaults"/>.
/// </summary>
internal sealed class ActionGraphDelegateConverterFactory : JsonConverterFactory
{
	public ActionGraphDelegateConverterFactory( GetNodeLibraryDelegate getNodeLibrary )
	{
		GetNodeLibrary = getNodeLibrary;
	}

	public GetNodeLibraryDelegate GetNodeLibrary { get; }

	public override bool CanConvert( Type typeToConvert )
	{
		return typeToConvert == typeof( IActionGraphDelegate )
			|| typeToConvert.IsConstructedGenericType && typeToConvert.GetGenericTypeDefinition() == typeof( ActionGraphDelegate<> );
	}

	public override JsonConverter? CreateConverter( Type typeToConvert, JsonSerializerOptions options )
	{
		throw new NotImplementedException();
	}
}
