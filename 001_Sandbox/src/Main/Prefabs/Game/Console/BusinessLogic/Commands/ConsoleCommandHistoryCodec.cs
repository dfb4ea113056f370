/*
 * Packs a list of console command strings into a byte array and unpacks it again. The layout is a
 * 10-byte header (magic, version, entry count), then for each entry a ushort byte length and that
 * many UTF-8 bytes, each passed through transform. The transform index runs on across all entries,
 * starting at HeaderSize, and the length prefixes are not counted. Encode and decode must
 * therefore walk the entries in the same order and advance the index the same way, or stored files
 * will not read back.
 */
using System;
using System.Collections.Generic;

namespace Sandbox.Main.Prefabs.Game.Console.BusinessLogic.Commands;

/// <summary>
/// Бинарный кодек истории (.cch). Внутренний формат не текстовый;
/// читаемых строк команд в файле нет.
/// </summary>
internal static class ConsoleCommandHistoryCodec
{
    private const uint Magic = 0x43434831; // "CCH1"
    private const ushort Version = 1;
    /// <summary>
    /// A 4-byte uint magic, a 2-byte ushort version and a 4-byte int count make 10 bytes, which is
    /// also the first transform index.
    /// </summary>
    private const int HeaderSize = 4 + 2 + 4;

    public static byte[] encode( IReadOnlyList<string> commands )
    {
        using var ms = new System.IO.MemoryStream();
        using var writer = new System.IO.BinaryWriter( ms );

        writer.Write( Magic );
        writer.Write( Version );
        writer.Write( commands != null ? commands.Count : 0 );

        // A null list still writes a header with count 0, which decode turns into an empty array.
        if ( commands == null )
            return ms.ToArray();

        var offset = HeaderSize;
        foreach ( var raw in commands )
        {
            var line = raw ?? "";
            var bytes = System.Text.Encoding.UTF8.GetBytes( line );
            // An entry too long for the ushort prefix is cut to its first 1024 chars and encoded
            // again.
            if ( bytes.Length > ushort.MaxValue )
                bytes = System.Text.Encoding.UTF8.GetBytes( line.Substring( 0, Math.Min( line.Length, 1024 ) ) );

            writer.Write( (ushort)bytes.Length );
            var enc = new byte[bytes.Length];
            for ( int i = 0; i < bytes.Length; i++ )
            {
                enc[i] = transform( bytes[i], offset );
                offset++;
            }
            writer.Write( enc );
        }

        return ms.ToArray();
    }

    public static string[] decode( byte[] data )
    {
        if ( data == null || data.Length < HeaderSize )
            return Array.Empty<string>();

        using var ms = new System.IO.MemoryStream( data );
        using var reader = new System.IO.BinaryReader( ms );

        if ( reader.ReadUInt32() != Magic )
            return Array.Empty<string>();

        if ( reader.ReadUInt16() != Version )
            return Array.Empty<string>();

        var count = reader.ReadInt32();
        if ( count <= 0 )
            return Array.Empty<string>();

        var result = new List<string>( count );
        var offset = HeaderSize;

        for ( int row = 0; row < count; row++ )
        {
            // A truncated entry stops decoding, and the entries read so far are still returned.
            if ( ms.Position + 2 > ms.Length )
                break;

            var len = reader.ReadUInt16();
            if ( len < 0 || ms.Position + len > ms.Length )
                break;

            var enc = reader.ReadBytes( len );
            var plain = new byte[enc.Length];
            for ( int i = 0; i < enc.Length; i++ )
            {
                plain[i] = transform( enc[i], offset );
                offset++;
            }

            result.Add( System.Text.Encoding.UTF8.GetString( plain ) );
        }

        return result.ToArray();
    }

    private static readonly byte[] Key = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

    /// <summary>
    /// Each byte is XORed with a key byte and a salt taken from the index, so applying it twice
    /// with the same index gives the input back. For example, index 10 uses Key[10] and salt
    /// (byte)(10*31+17) = (byte)327 = 71.
    /// </summary>
    private static byte transform( byte value, int index )
    {
        var key = Key[index % Key.Length];
        var salt = (byte)(index * 31 + 0x11);
        return (byte)(value ^ key ^ salt);
    }
}
