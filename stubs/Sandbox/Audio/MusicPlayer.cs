// Stand-in for the game engine: plays a music file (silently here) after checking that it exists.
namespace Sandbox;

public class MusicPlayer : IDisposable
{
	private MusicPlayer()
	{
	}

	public float Volume { get; set; } = 1f;
	public bool Repeat { get; set; }
	public bool ListenLocal { get; set; }

	/// <summary>Starts the file at <paramref name="path"/>; ArgumentException when there is no such file.</summary>
	public static MusicPlayer Play( BaseFileSystem fileSystem, string path )
	{
		if ( !fileSystem.FileExists( path ) )
			throw new ArgumentException( $"Music file not found: {path}", nameof( path ) );
		return new MusicPlayer();
	}

	public void Stop()
	{
	}

	public void Dispose()
	{
	}
}
