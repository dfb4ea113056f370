using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Facepunch.ActionGraphs;

/// <summary>
/// Helpers and extensions for JSON serialization.
/// </summary>
public static class JsonExtensions
{
    /// <summary>
    /// Adds converters to properly serialize and deserialize action graph models.
    /// </summary>
    /// <param name="options">The target options.</param>
    /// <param name="nodeLibrary">The node library to use.</param>
    public static void AddActionGraphConverters( this JsonSerializerOptions options, NodeLibrary nodeLibrary )
    {
        options.Converters.Add( new ActionGraphConverter( () => nodeLibrary ) );
        options.Converters.Add( new ActionGraphDelegateConverterFactory( () => nodeLibrary ) );
        options.Converters.Add( new DelegateConverterFactory( () => nodeLibrary ) );
    }

    /// <summary>
    /// Adds converters to properly serialize and deserialize action graph models.
    /// </summary>
    /// <param name="options">The target options.</param>
    /// <param name="getNodeLibrary">A callback to return the node library in-use at any given moment.</param>
    public static void AddActionGraphConverters( this JsonSerializerOptions options, GetNodeLibraryDelegate getNodeLibrary )
    {
        options.Converters.Add( new ActionGraphConverter( getNodeLibrary ) );
        options.Converters.Add( new ActionGraphDelegateConverterFactory( getNodeLibrary ) );
        options.Converters.Add( new DelegateConverterFactory( getNodeLibrary ) );
    }

    private static ConditionalWeakTable<JsonSerializerOptions, ConditionalWeakTable<ITypeLoader, JsonSerializerOptions>> ExtendedOptions { get; } = new();

    /// <summary>
    /// Gets a copy of <paramref name="options"/> with converters for types (using <paramref name="typeLoader"/>),
    /// values stored as <see cref="object"/>, and link models, which leave out null values. Options that already have
    /// them are returned as they are.
    /// </summary>
    internal static JsonSerializerOptions ExtendOptions( this JsonSerializerOptions options, ITypeLoader typeLoader )
    {
        if ( options.Converters.Any( x => x is TypeConverter converter && converter.TypeLoader == typeLoader ) )
        {
            return options;
        }

        return ExtendedOptions.GetOrCreateValue( options ).GetValue( typeLoader, _ =>
        {
            var extended = new JsonSerializerOptions( options ) { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
            extended.Converters.Insert( 0, new TypeConverter( typeLoader ) );
            extended.Converters.Insert( 1, new ObjectConverter() );
            extended.Converters.Insert( 2, new LinkModelConverter() );
            return extended;
        } );
    }

    internal static JsonNode SerializeExpected( this object value, Type expectedType,
        JsonSerializerOptions options )
    {
        if ( value is null )
        {
            return null;
        }
        else if ( expectedType is not null && value.GetType().IsAssignableTo( expectedType ) )
        {
            return JsonSerializer.SerializeToNode( value, expectedType, options );
        }
        else
        {
            return JsonSerializer.SerializeToNode( value, typeof( object ), options );
        }
    }

    internal static object DeserializeExpected( this JsonNode node, Type expectedType, JsonSerializerOptions options )
    {
        if ( node is null )
        {
            return null;
        }

        if ( expectedType is null || expectedType.ContainsGenericParameters )
        {
            expectedType = typeof( object );
        }

        if ( Either.IsEitherType( expectedType ) )
        {
            expectedType = typeof( object );
        }

        try
        {
            return JsonSerializer.Deserialize( node, expectedType, options );
        }
        catch ( Exception ex )
        {
            if ( expectedType != typeof( object ) )
            {
                try
                {
                    return JsonSerializer.Deserialize( node, typeof( object ), options );
                }
                catch
                {
                    // We tried...
                }
            }

            return new InvalidValue( expectedType, node, ex );
        }
    }

    internal static ActionGraphModel DeserializeActionGraphModel( string json,
        NodeLibrary nodeLibrary, JsonSerializerOptions options )
    {
        var reader = new Utf8JsonReader( System.Text.Encoding.UTF8.GetBytes( json ) );

        return !reader.Read()
            ? default( ActionGraphModel )
            : DeserializeActionGraphModel( ref reader, nodeLibrary, options );
    }

    //
    // This is unfortunate, but there is a problem with resuming a read in a JsonConverter. The JsonSerializerOptions
    // and JsonElement/JsonNode approaches are both ridiculously slow, and it makes more sense to use a Utf8JsonReader.
    // However, if we want to do the upgrade thing, we really need to buffer the whole thing as a JsonNode. The
    // workaround is to parse the JsonObject, do the upgrade, and then use the upgraded one in-place of the
    // Utf8JsonReader.
    //
    internal static ActionGraphModel DeserializeActionGraphModel( ref Utf8JsonReader reader,
        NodeLibrary nodeLibrary, JsonSerializerOptions options )
    {
        switch ( reader.TokenType )
        {
            case JsonTokenType.StartObject:
            case JsonTokenType.Null:
                break;

            default:
                throw new Exception( "Expected null or object." );
        }

        if ( ActionGraph.SerializationOptions is
            {
                Cache: { } cache, ForceUpdateCached: false
            } )
        {
            try
            {
                var cachedReader = reader; // copy

                if ( JsonSerializer.Deserialize<ActionGraphMinimalModel>( ref cachedReader, options ) is
                     {
                         Guid: { } sourceId
                     } model )
                {
                    var id = ActionGraph.SerializationOptions.GuidMap?.GetValueOrDefault( sourceId, sourceId ) ?? sourceId;

                    if ( cache.TryGetValue( id, out var cached ) &&
                         (!model.ChangeId.HasValue || model.ChangeId.Value <= cached.ChangeId) )
                    {
                        // Go ahead and advance the reader
                        reader = cachedReader;

                        //  If the version in cache is equal to or later ChangeId than the one we're reading,
                        // there's no need to attempt to deserialize it, it's already the latest.
                        return new ActionGraphModel( 9, null, id, null, null, default, null, null, null, model.Defaults );
                    }
                }
            }
            catch
            {
                // Ignore errors, no big deal
            }
        }

        var obj = JsonSerializer.Deserialize<JsonObject>( ref reader, options );

        return DeserializeActionGraphModel( obj, nodeLibrary, options );
    }

    internal static ActionGraphModel DeserializeActionGraphModel( JsonNode node, NodeLibrary nodeLibrary, JsonSerializerOptions options )
    {
        if ( node is not JsonObject obj )
        {
            return null;
        }

        obj = ActionGraphUpgrader.Upgrade( obj, nodeLibrary, options );

        return JsonSerializer.Deserialize<ActionGraphModel>( obj, options );
    }
}
