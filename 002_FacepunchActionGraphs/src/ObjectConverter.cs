/*
 * Reads and writes values whose declared type is object. JSON strings, booleans, numbers and
 * arrays map straight to string, bool, int and object[]. Any other value is wrapped in a
 * ValueModel record that carries its runtime type, so Read can rebuild it as that type. If a
 * stored type comes back null, Read keeps the original JSON as an InvalidValue, and Write emits
 * that source unchanged, so the value survives a round trip.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Facepunch.ActionGraphs;

/// <summary>
/// Serializes motley values (strings, ints, bools, arrays, type instances) stored as <see cref="object"/>.
/// </summary>
public sealed class ObjectConverter : JsonConverter<object>
{
    /// <summary>
    /// These attributes add a discriminator to each record, so Deserialize&lt;ValueModel&gt; picks
    /// the right record on read.
    /// </summary>
    [JsonDerivedType( typeof( SimpleValueModel ), "Simple" )]
    [JsonDerivedType( typeof( ArrayValueModel ), "Array" )]
    [JsonDerivedType( typeof( TypeValueModel ), "Type" )]
    internal abstract record ValueModel
    {
    }

    internal record SimpleValueModel( Type Type, JsonNode Value ) : ValueModel;
    internal record ArrayValueModel( Type ElementType, JsonArray Items ) : ValueModel;
    internal record TypeValueModel( Type Type ) : ValueModel;

    /// <inheritdoc />
    public override bool CanConvert( Type typeToConvert )
    {
        // Only the exact object type is handled, so values declared with a concrete type keep
        // their own converters.
        return typeToConvert == typeof( object );
    }

    /// <inheritdoc />
    public override object Read( ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options )
    {
        switch ( reader.TokenType )
        {
            case JsonTokenType.Null:
                reader.Read();
                return null;

            case JsonTokenType.String:
                return JsonSerializer.Deserialize<string>( ref reader, options );

            case JsonTokenType.True:
            case JsonTokenType.False:
                return JsonSerializer.Deserialize<bool>( ref reader, options );

            case JsonTokenType.Number:
                // Every bare JSON number is read as int, so Write wraps all other numeric types in
                // a SimpleValueModel instead of writing them bare.
                return JsonSerializer.Deserialize<int>( ref reader, options );

            case JsonTokenType.StartArray:
                return JsonSerializer.Deserialize<object[]>( ref reader, options );
        }

        // The reader is a struct, so this copy still sits at the start of the object and lets an
        // unresolved model be reparsed whole into an InvalidValue.
        var readerBefore = reader;
        var model = JsonSerializer.Deserialize<ValueModel>( ref reader, options );

        switch ( model )
        {
            case null:
                return null;

            case SimpleValueModel simpleValue:
                // With no type there is nothing to deserialize Value into, so the whole original
                // object is kept.
                return simpleValue.Type is null
                    ? new InvalidValue( typeof( Type ), JsonNode.Parse( ref readerBefore ) )
                    : JsonSerializer.Deserialize( simpleValue.Value, simpleValue.Type, options );

            case ArrayValueModel arrayValue:
                {
                    if ( arrayValue.ElementType is null )
                    {
                        return new InvalidValue( typeof( Type ), JsonNode.Parse( ref readerBefore ) );
                    }

                    var node = arrayValue.Items;

                    // Write stores empty arrays with null Items, so both cases give a zero-length
                    // array of the element type, such as int[0].
                    if ( node is null || node.Count <= 0 )
                    {
                        return Array.CreateInstance( arrayValue.ElementType, 0 );
                    }

                    // Yikes, hopefully doing this as a special case isn't too slow.
                    if ( arrayValue.ElementType == typeof( byte ) )
                    {
                        // Byte items are read as ints and narrowed one by one with a cast.
                        return JsonSerializer.Deserialize<int[]>( arrayValue.Items, options )?
                            .Select( x => (byte)x )
                            .ToArray();
                    }

                    return JsonSerializer.Deserialize( arrayValue.Items,
                        arrayValue.ElementType.MakeArrayType(), options );
                }

            case TypeValueModel typeValue:
                return typeValue.Type ?? new InvalidValue( typeof( Type ), JsonNode.Parse( ref readerBefore ) );
        }

        throw new NotImplementedException();
    }

    /// <inheritdoc />
    public override void Write( Utf8JsonWriter writer, object value, JsonSerializerOptions options )
    {
        if ( value is InvalidValue invalid )
        {
            JsonSerializer.Serialize( writer, invalid.Source, options );
            return;
        }

        var type = value.GetType();

        // These four types match Read's direct token cases, so they need no wrapper; for example,
        // 5 is written as 5 and read back as int.
        if ( type == typeof( string ) ||
             type == typeof( bool ) ||
             type == typeof( int ) ||
             type == typeof( object[] ) )
        {
            JsonSerializer.Serialize( writer, value, type, options );

            return;
        }

        if ( type.IsArray )
        {
            var elemType = type.GetElementType();
            var array = (Array)value;

            if ( array.Length == 0 )
            {
                JsonSerializer.Serialize<ValueModel>( writer, new ArrayValueModel( elemType, null ), options );
                return;
            }

            // Each element is serialized against the array's element type rather than its own
            // runtime type.
            var items = new JsonArray( array.Cast<object>().Select( x =>
                JsonSerializer.SerializeToNode( x, elemType, options ) ).ToArray() );

            JsonSerializer.Serialize<ValueModel>( writer, new ArrayValueModel( elemType, items ), options );
        }
        else if ( type.IsAssignableTo( typeof( Type ) ) )
        {
            JsonSerializer.Serialize<ValueModel>( writer, new TypeValueModel( (Type)value ), options );
        }
        else
        {
            // A plain object has no members and becomes an empty JSON object. Anything else is
            // serialized with its runtime type, so a double 1.5 becomes
            // SimpleValueModel(typeof(double), 1.5) and reads back as a double, not an int.
            var node = type == typeof( object )
                ? new JsonObject()
                : JsonSerializer.SerializeToNode( value, type, options );

            JsonSerializer.Serialize<ValueModel>( writer, new SimpleValueModel( type, node ), options );
        }
    }
}
