/*
 * Plays a video as a full-screen black overlay above other UI and copies each decoded frame onto
 * the background of a nested panel. The render tree holds fixed markup. After the first build and
 * on every update, the component finds the surface panel by its class and starts a player when
 * none exists or VideoPath has changed. It then presents the player each frame and copies the
 * player's texture to the surface. DisposePlayer resets the player, loadedPath, the finished flag
 * and the duration together; it runs on disable and before each new load.
 */
using Sandbox;
using Sandbox.UI;
using Microsoft.AspNetCore.Components.Rendering;

namespace Sandbox.Main.Prefabs.UI.Menu.Visual;

public class CreditsVideoOverlayPanel : PanelComponent
{
	[Property] public string VideoPath { get; set; } = "media/cred.mp4";
	[Property] public bool Muted { get; set; } = false;

	/// <summary>
	/// Set by the player's OnFinished callback and cleared whenever a player is created or
	/// disposed; read through HasPlaybackFinished.
	/// </summary>
	bool playbackFinished;
	float playbackDuration;
	Panel videoSurface;
	VideoPlayer player;
	/// <summary>
	/// The path the current player was started with; OnUpdate compares it to VideoPath, so
	/// reassigning VideoPath restarts playback.
	/// </summary>
	string loadedPath;

	const string OverlayStyles = @"
.credits-video-overlay-root {
	position: absolute;
	top: 0;
	left: 0;
	right: 0;
	bottom: 0;
	z-index: 10000;
	pointer-events: all;
	background-color: rgba( 0, 0, 0, 1 );
	justify-content: center;
	align-items: center;
}

.credits-video-overlay-surface {
	width: 100%;
	height: 100%;
	background-size: cover;
	background-position: center;
	background-repeat: no-repeat;
}
";

	protected override void BuildRenderTree( RenderTreeBuilder builder )
	{
		builder.AddStyleDefinitions( 0, OverlayStyles );
		builder.AddMarkupContent( 1, "\r\n\r\n" );
		builder.OpenElement( 2, "root", null );
		// The surface is plain markup, so its Panel can only be reached by searching the built
		// tree, which EnsureVideoSurface does.
		builder.AddMarkupContent( 3, "<div class=\"credits-video-overlay-root\"><div class=\"credits-video-overlay-surface\"></div></div>" );
		builder.CloseElement();
	}

	protected override void OnTreeFirstBuilt()
	{
		base.OnTreeFirstBuilt();
		EnsureVideoSurface();
		StartPlaybackIfNeeded();
	}

	protected override void OnUpdate()
	{
		base.OnUpdate();

		// Searches again only while the cached surface is null or no longer valid.
		EnsureVideoSurface();

		// This runs every frame while no player exists or the path has changed, so an unresolved
		// path logs its warning on each attempt.
		if ( player is null || loadedPath != VideoPath )
		{
			StartPlaybackIfNeeded();
		}

		if ( player is null )
		{
			return;
		}

		// Copied every frame so that toggling Muted takes effect on a running player without
		// restarting it.
		player.Muted = Muted;

		player.Present();
		var texture = player.Texture;
		// Until the surface is found, presented frames are simply not shown.
		if ( videoSurface is not null && texture is not null )
		{
			videoSurface.Style.SetBackgroundImage( texture );
		}
	}

	protected override void OnDisabled()
	{
		base.OnDisabled();
		DisposePlayer();
	}

	protected override int BuildHash()
		=> (17 * 31 + (VideoPath?.GetHashCode() ?? 0)) * 31 + (Muted ? 1 : 0);

	public bool HasPlaybackFinished => playbackFinished;
	public float PlaybackDuration => playbackDuration;

	void EnsureVideoSurface()
	{
		if ( videoSurface is not null && videoSurface.IsValid() )
		{
			return;
		}

		videoSurface = FindPanelByClass( Panel, "credits-video-overlay-surface" );
	}

	/// <summary>
	/// Depth-first search in which the root itself counts; it returns the first match and yields
	/// null for a null or invalid root.
	/// </summary>
	static Panel FindPanelByClass( Panel root, string className )
	{
		if ( root is null || !root.IsValid() )
		{
			return null;
		}

		if ( root.HasClass( className ) )
		{
			return root;
		}

		foreach ( var child in root.Children )
		{
			var found = FindPanelByClass( child, className );
			if ( found is not null )
			{
				return found;
			}
		}

		return null;
	}

	void StartPlaybackIfNeeded()
	{
		if ( string.IsNullOrWhiteSpace( VideoPath ) )
		{
			return;
		}

		// The same path is already loaded, so the per-frame calls from OnUpdate stop here.
		if ( player is not null && loadedPath == VideoPath )
		{
			return;
		}

		// On failure any existing player is kept, and the check repeats on the next update.
		if ( !MountedVideoPath.tryResolve( VideoPath, out var resolvedPath, out var attempts ) )
		{
			Log.Warning( $"CreditsVideoOverlayPanel: video not found for '{VideoPath}'. Checked: {string.Join( " | ", attempts )}" );
			return;
		}

		// Disposed first so that only one player is held at a time.
		DisposePlayer();

		player = new VideoPlayer();
		loadedPath = VideoPath;
		playbackFinished = false;
		playbackDuration = 0f;

		player.OnLoaded = () =>
		{
			playbackDuration = player.Duration;
			Log.Info( $"CreditsVideoOverlayPanel: loaded {player.Width}x{player.Height}, duration {player.Duration:0.##}s." );
		};

		player.OnFinished = () =>
		{
			playbackFinished = true;
		};

		player.Muted = Muted;

		Log.Info( $"CreditsVideoOverlayPanel: playing '{resolvedPath}'." );

		// The resolved path is opened from the mounted file system.
		player.Play( FileSystem.Mounted, resolvedPath );
	}

	void DisposePlayer()
	{
		if ( player is null )
		{
			return;
		}

		// Stops before disposing, then clears all state so the next StartPlaybackIfNeeded call
		// loads from scratch.
		player.Stop();
		player.Dispose();
		player = null;
		loadedPath = null;
		playbackFinished = false;
		playbackDuration = 0f;
	}
}
