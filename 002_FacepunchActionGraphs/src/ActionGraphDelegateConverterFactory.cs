/*
 * Converts action graph delegates to and from JSON, choosing a converter per requested type. A
 * generic converter handles each closed ActionGraphDelegate<T>, and a write-only converter handles
 * the interface. Both are built from the same node library getter and write through WriteDelegate.
 * Reading first turns the JSON into a model, then loads the graph, then makes the delegate using
 * defaults read from that model.
 */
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
		// Only closed types match: ActionGraphDelegate<Action> does, but the open
		// ActionGraphDelegate<> definition fails IsConstructedGenericType.
		return typeToConvert == typeof( IActionGraphDelegate )
			|| typeToConvert.IsConstructedGenericType && typeToConvert.GetGenericTypeDefinition() == typeof( ActionGraphDelegate<> );
	}

	public override JsonConverter? CreateConverter( Type typeToConvert, JsonSerializerOptions options )
	{
		// For ActionGraphDelegate<Action<int>>, the type argument Action<int> gives
		// Converter<Action<int>>, and the getter goes to its primary constructor.
		return typeToConvert == typeof( IActionGraphDelegate )
			? new InterfaceConverter( GetNodeLibrary )
			: (JsonConverter)Activator.CreateInstance( typeof( Converter<> ).MakeGenericType( typeToConvert.GetGenericArguments() ), GetNodeLibrary )!;
	}

	private static void WriteDelegate( Utf8JsonWriter writer, IActionGraphDelegate value, JsonSerializerOptions options )
	{
		// The delegate's Defaults go into the serialized graph, so reading can restore them.
		JsonSerializer.Serialize( writer, value.Graph.Serialize( value.Defaults, options ), options );
	}

	/// <summary>
	/// Reads the graph, and its defaults, of a delegate of type <typeparamref name="T"/>.
	/// </summary>
	private sealed class Converter<T>( GetNodeLibraryDelegate getNodeLibrary )
		: ExtendedJsonConverter<ActionGraphDelegate<T>>( getNodeLibrary )
		where T : Delegate
	{
		protected override ActionGraphDelegate<T> OnRead( ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options )
		{
			var model = JsonExtensions.DeserializeActionGraphModel( ref reader, NodeLibrary, options );
			var graph = ActionGraph.Load( model, ActionGraph.SerializationOptions, NodeLibrary, options );

			// Defaults are read after the graph loads because DeserializeDefaults needs the loaded
			// graph.
			return graph.CreateDelegate<T>( model.DeserializeDefaults( graph, options ) );
		}

		protected override void OnWrite( Utf8JsonWriter writer, ActionGraphDelegate<T> value, JsonSerializerOptions options ) =>
			WriteDelegate( writer, value, options );
	}

	/// <summary>
	/// Writes a delegate of any type. Reading needs the delegate type: read an <see cref="ActionGraphDelegate{T}"/> instead.
	/// </summary>
	private sealed class InterfaceConverter( GetNodeLibraryDelegate getNodeLibrary )
		: ExtendedJsonConverter<IActionGraphDelegate>( getNodeLibrary )
	{
		protected override IActionGraphDelegate OnRead( ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options ) =>
			throw new NotSupportedException( "Read an ActionGraphDelegate<T> of the delegate type T instead." );

		protected override void OnWrite( Utf8JsonWriter writer, IActionGraphDelegate value, JsonSerializerOptions options ) =>
			WriteDelegate( writer, value, options );
	}
}
