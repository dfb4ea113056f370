/*
 * Converts delegates to and from JSON, one action graph instance per entry. A delegate holding one
 * instance is written as a bare value, several as an array, and none as null. Reading accepts
 * either the bare or the array form and combines the entries into one delegate.
 */
using System.Text.Json;

namespace Facepunch.ActionGraphs;

internal class DelegateConverter<T> : ExtendedJsonConverter<T>
    where T : Delegate
{
    public DelegateConverter( GetNodeLibraryDelegate getNodeLibrary )
        : base( getNodeLibrary ) { }

    protected override T? OnRead( ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options )
    {
        // A non-array token is read as one entry, matching what OnWrite emits for a single
        // instance.
        if ( reader.TokenType != JsonTokenType.StartArray )
        {
            return ReadSingle( ref reader, typeToConvert, options );
        }

        reader.Read();

        var delegates = new List<Delegate>();

        while ( reader.TokenType != JsonTokenType.EndArray )
        {
            if ( ReadSingle( ref reader, typeToConvert, options ) is { } del )
            {
                delegates.Add( del );
            }

            // Deserialize leaves the reader on each element's last token, so this steps to the
            // next element or the closing bracket.
            reader.Read();
        }

        // Entries that read as null were already skipped; an empty array combines to null.
        return (T?)Delegate.Combine( delegates.ToArray() );
    }

    private T? ReadSingle( ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options )
    {
        return JsonSerializer.Deserialize<ActionGraphDelegate<T>>( ref reader, options )?.Delegate;
    }

    protected override void OnWrite( Utf8JsonWriter writer, T value, JsonSerializerOptions options )
    {
        if ( value.GetActionGraphInstances() is not { Count: > 0 } delegates )
        {
            writer.WriteNullValue();
            return;
        }

        // Only several instances get an enclosing array, so one instance round-trips as a bare
        // value.
        if ( delegates.Count > 1 )
        {
            writer.WriteStartArray();
        }

        foreach ( var del in delegates )
        {
            JsonSerializer.Serialize( writer, del, options );
        }

        if ( delegates.Count > 1 )
        {
            writer.WriteEndArray();
        }
    }
}
