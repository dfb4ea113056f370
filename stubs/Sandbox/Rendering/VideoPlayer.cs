// Stand-in for the game engine: plays a video file. Nothing is decoded: any file that exists plays as a blank
// picture for 10 seconds of real time. Play calls OnLoaded at once; the first Present after the duration has
// passed calls OnFinished.
using static Sandbox.Internal.GlobalGameNamespace;

namespace Sandbox;

public class VideoPlayer : IDisposable
{
	private const float PlaceholderDuration = 10f;

	private float startedAt;
	private bool playing;

	public Action OnLoaded { get; set; }
	public Action OnFinished { get; set; }
	public bool Muted { get; set; }

	/// <summary>Length in seconds, known once loaded.</summary>
	public float Duration { get; private set; }

	public int Width { get; private set; }
	public int Height { get; private set; }

	/// <summary>The current picture, once loaded.</summary>
	public Texture Texture { get; private set; }

	public void Play( BaseFileSystem fileSystem, string path )
	{
		if ( !fileSystem.FileExists( path ) )
		{
			Log.Warning( $"VideoPlayer: no such file '{path}'" );
			return;
		}
		Duration = PlaceholderDuration;
		Width = (int)Screen.Width;
		Height = (int)Screen.Height;
		Texture = new Texture { ResourcePath = path };
		startedAt = RealTime.Now;
		playing = true;
		OnLoaded?.Invoke();
	}

	/// <summary>Shows the current picture; ends the video once its duration has passed.</summary>
	public void Present()
	{
		if ( !playing || RealTime.Now - startedAt < Duration )
			return;
		playing = false;
		OnFinished?.Invoke();
	}

	public void Stop() => playing = false;

	public void Dispose() => Stop();
}
