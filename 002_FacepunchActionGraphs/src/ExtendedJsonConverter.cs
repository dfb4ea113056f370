using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Facepunch.ActionGraphs;

/// <summary>
/// A converter instance that tracks the currently-used node library.
/// </summary>
internal abstract class ExtendedJsonConverter<T> : JsonConverter<T>
{
    // This is required, the same converters go cross-gamethread
    [ThreadStatic] private static NodeLibrary _sNodeLibrary;

    /// <summary>
    /// The type loader of the node library we're in.
    /// </summary>
    protected ITypeLoader TypeLoader => _sNodeLibrary.TypeLoader;

    /// <summary>
    /// The node library we're in.
    /// </summary>
    protected NodeLibrary NodeLibrary => _sNodeLibrary;

    public GetNodeLibraryDelegate GetNodeLibrary { get; }

    protected ExtendedJsonConverter( GetNodeLibraryDelegate getNodeLibrary )
    {
        GetNodeLibrary = getNodeLibrary;
    }

    /// <summary>
    /// Helper and callback for sub converters.
    /// </summary>
    protected abstract T OnRead( ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options );

    /// <summary>
    /// Helper and callback for sub converters.
    /// </summary>
    protected abstract void OnWrite( Utf8JsonWriter writer, T value, JsonSerializerOptions options );

    public sealed override T Read( ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options )
    {
        var oldValue = _sNodeLibrary;
        _sNodeLibrary = GetNodeLibrary();

        try
        {
            return OnRead( ref reader, typeToConvert, options.ExtendOptions( TypeLoader ) );
        }
        finally
        {
            _sNodeLibrary = oldValue;
        }
    }

    public override void Write( Utf8JsonWriter writer, T value, JsonSerializerOptions options )
    {
        var oldValue = _sNodeLibrary;
        _sNodeLibrary = GetNodeLibrary();
        try
        {
            OnWrite( writer, value, options.ExtendOptions( TypeLoader ) );
        }
        finally
        {
            _sNodeLibrary = oldValue;
        }
    }
}
