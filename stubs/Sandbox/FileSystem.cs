// Stand-in for the game engine: file systems. Data is writable (a temp folder unless SetDataFolder is called);
// Mounted reads the game's own content, <game>/Assets/ copied beside the program.
using System.Text.Json;

namespace Sandbox;

public static class FileSystem
{
	private static BaseFileSystem data;

	public static BaseFileSystem Data => data ??= new BaseFileSystem( Directory.CreateTempSubdirectory( "sandbox-data-" ).FullName );

	public static BaseFileSystem Mounted { get; } = new( Path.Combine( AppContext.BaseDirectory, "Assets" ) );

	/// <summary>Makes <paramref name="folder"/> the root of FileSystem.Data.</summary>
	public static void SetDataFolder( string folder ) => data = new BaseFileSystem( folder );
}

/// <summary>Files below one root folder; paths are relative to it ("config/x.json" or "/config/x.json").</summary>
public class BaseFileSystem
{
	private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

	private readonly string root;

	internal BaseFileSystem( string root ) => this.root = root;

	internal string FullPath( string path ) => Path.Combine( root, path.TrimStart( '/', '\\' ) );

	public bool FileExists( string path ) => File.Exists( FullPath( path ) );

	public string ReadAllText( string path ) => File.ReadAllText( FullPath( path ) );

	public byte[] ReadAllBytes( string path ) => File.ReadAllBytes( FullPath( path ) );

	public void WriteAllText( string path, string contents )
	{
		Directory.CreateDirectory( Path.GetDirectoryName( FullPath( path ) ) );
		File.WriteAllText( FullPath( path ), contents );
	}

	public void WriteAllBytes( string path, byte[] contents )
	{
		Directory.CreateDirectory( Path.GetDirectoryName( FullPath( path ) ) );
		File.WriteAllBytes( FullPath( path ), contents );
	}

	public void DeleteFile( string path ) => File.Delete( FullPath( path ) );

	/// <summary>The file's JSON as T; <paramref name="defaultValue"/> when there is no such file.</summary>
	public T ReadJson<T>( string path, T defaultValue = default ) =>
		FileExists( path ) ? JsonSerializer.Deserialize<T>( ReadAllText( path ), JsonOptions ) ?? defaultValue : defaultValue;

	/// <summary>Like ReadJson, but <paramref name="defaultValue"/> also when the file can't be read or parsed.</summary>
	public T ReadJsonOrDefault<T>( string path, T defaultValue = default )
	{
		try
		{
			return ReadJson( path, defaultValue );
		}
		catch ( Exception e ) when ( e is IOException or JsonException or UnauthorizedAccessException )
		{
			return defaultValue;
		}
	}

	public void WriteJson<T>( string path, T value ) => WriteAllText( path, JsonSerializer.Serialize( value, JsonOptions ) );

	/// <summary>CRC-32 of the file's bytes.</summary>
	public ulong GetCrc( string path )
	{
		var crc = 0xFFFFFFFFu;
		foreach ( var b in ReadAllBytes( path ) )
		{
			crc ^= b;
			for ( var i = 0; i < 8; i++ )
				crc = (crc >> 1) ^ (0xEDB88320u & (uint)-(int)(crc & 1));
		}
		return ~crc;
	}
}
