using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;
using System;

namespace Sandbox.Main.Prefabs.Game.Hero.Visual.Audio;

/// <summary>
/// Plays a looping music track whose volume follows the player's music setting and the quietest
/// active cutscene request.
/// </summary>
public sealed class LoopMusic : Component
{
	/// <summary> Looping music track played by this component. </summary>
	[Property, Title( "Music" )]
	public SoundEvent Music { get; set; }

	/// <summary> Base playback volume for the music track. </summary>
	[Property, Title( "Volume" ), DefaultValue( 1.0f )]
	public float Volume { get; set; } = 1.0f;

	private MusicPlayer musicPlayer;
	private bool shouldPlay;

	protected override void OnStart()
	{
		shouldPlay = true;
		playMusic();
	}

	protected override void OnUpdate()
	{
		if ( !shouldPlay || musicPlayer == null )
		{
			return;
		}

		// Recomputed every frame so settings and cutscene changes apply live, e.g. Volume 0.8 ×
		// setting 0.5 × fraction 0.25 = 0.1.
		musicPlayer.Volume = Volume * SoundSettings.getVolume( AudioChannel.Music ) * getCutsceneMusicFraction();
	}

	protected override void OnDisabled()
	{
		stopMusic();
	}

	protected override void OnDestroy()
	{
		shouldPlay = false;
		stopMusic();
	}

	/// <summary> Stops the music playback without changing the play state. </summary>
	public void stopPlayback()
	{
		stopMusic();
	}

	/// <summary> Resumes the stopped music playback if the component is still enabled. </summary>
	public void startPlayback()
	{
		if ( !Enabled )
		{
			return;
		}

		shouldPlay = true;
		playMusic();
	}

	/// <summary> Opens the configured SoundEvent source file and starts generic music playback. </summary>
	private void playMusic()
	{
		if ( Music == null )
		{
			return;
		}

		string path = getMusicFilePath();
		if ( string.IsNullOrWhiteSpace( path ) )
		{
			return;
		}

		// Any previous player is released first so two tracks never overlap.
		stopMusic();
		try
		{
			musicPlayer = MusicPlayer.Play( FileSystem.Mounted, path );
		}
		catch ( ArgumentException )
		{
			// An unopenable path leaves musicPlayer null, so OnUpdate skips volume updates.
			return;
		}

		musicPlayer.Repeat = true;
		musicPlayer.ListenLocal = true;
		// The cutscene fraction is left out here; the next OnUpdate applies it.
		musicPlayer.Volume = Volume * SoundSettings.getVolume( AudioChannel.Music );
	}

	/// <summary> Stops and clears the current music player instance. </summary>
	private void stopMusic()
	{
		if ( musicPlayer == null )
		{
			return;
		}

		musicPlayer.Stop();
		musicPlayer.Dispose();
		musicPlayer = null;
	}

	/// <summary> Calculates the lowest music-volume fraction requested by active cutscene effects. </summary>
	private float getCutsceneMusicFraction()
	{
		// Starts at 1 so full volume is used when no effect is active.
		float fraction = 1f;
		foreach ( Shared.BusinessLogic.Interfaces.InterfacesData.ICutsceneEffectsData effect in Scene.GetAllComponents<Shared.BusinessLogic.Interfaces.InterfacesData.ICutsceneEffectsData>() )
		{
			if ( effect.IsActive )
			{
				fraction = MathF.Min( fraction, effect.MusicVolumeFraction );
			}
		}

		return fraction;
	}

	/// <summary> Converts the selected SoundEvent resource path into a music file path that Sandbox can open. </summary>
	private string getMusicFilePath()
	{
		if ( Music?.ResourcePath == null )
		{
			return null;
		}

		if ( Music.ResourcePath.EndsWith( ".sound" ) )
		{
			string path = Music.ResourcePath;
			// "a/b.sound" becomes "a/b.mp3"; any other path is returned unchanged.
			return path.Substring( 0, path.Length - ".sound".Length ) + ".mp3";
		}

		return Music.ResourcePath;
	}
}
