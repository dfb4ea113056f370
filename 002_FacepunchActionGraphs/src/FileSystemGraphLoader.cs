using System.Text.Json;

namespace Facepunch.ActionGraphs;

/// <summary>
/// An <see cref="IGraphLoader"/> that loads graphs from JSON files on disk.
/// </summary>
public class FileSystemGraphLoader( string rootDirectory, JsonSerializerOptions? jsonOptions = null ) : IGraphLoader
{
    /// <summary>
    /// The directory in which we're searching for the <see cref="ActionGraph"/> files.
    /// </summary>
    public string RootDirectory { get; } = rootDirectory;

    /// <summary>
    /// The options we're using when deserializing JSON definitions of <see cref="ActionGraph"/>s.
    /// </summary>
    public JsonSerializerOptions? JsonOptions { get; } = jsonOptions;

    /// <inheritdoc />
    public virtual ActionGraph? LoadGraph( string path )
    {
        using var stream = File.OpenRead( Path.Combine( RootDirectory, path ) );
        return JsonSerializer.Deserialize<ActionGraph>( stream, JsonOptions );
    }
}
