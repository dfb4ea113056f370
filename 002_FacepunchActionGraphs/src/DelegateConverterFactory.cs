using System.Text.Json.Serialization;

namespace Facepunch.ActionGraphs;

/// <summary>
/// Creates a <see cref="DelegateConverter{T}"/> for delegate types, which writes the graphs behind a delegate.
/// </summary>
internal sealed class DelegateConverterFactory : JsonConverterFactory
{
	public DelegateConverterFactory( GetNodeLibraryDelegate getNodeLibrary )
	{
		GetNodeLibrary = getNodeLibrary;
	}

	public GetNodeLibraryDelegate GetNodeLibrary { get; }

	public override bool CanConvert( Type typeToConvert )
	{
		return typeToConvert.IsAssignableTo( typeof( Delegate ) );
	}

	public override JsonConverter? CreateConverter( Type typeToConvert, JsonSerializerOptions options )
	{
		return (JsonConverter)Activator.CreateInstance( typeof( DelegateConverter<> ).MakeGenericType( typeToConvert ), GetNodeLibrary )!;
	}
}
