/*
 * Stops the looping menu music while the menu shows Credits and starts it again on leaving. Each
 * reference falls back to a component found locally or the first one in the scene. syncMusic runs
 * every frame but calls the music only when the wanted state differs from the last state it set.
 */
using System.Linq;
using Sandbox.Main.Prefabs.Game.Hero.Visual.Audio;

public sealed class MenuMusicVisual : Component
{
    [Property, Group( "COMPONENTS" ), Title( "Main Menu Logic" )]
    public MainMenuLogic MainMenuLogic { get; set; }

    [Property, Group( "COMPONENTS" ), Title( "Loop Music" )]
    public LoopMusic LoopMusic { get; set; }

    /// <summary>
    /// Starts true, so the first sync calls nothing unless the menu starts on Credits.
    /// </summary>
    private bool musicPlaying = true;

	protected override void OnStart()
	{
		MainMenuLogic ??= Components.Get<MainMenuLogic>();
		MainMenuLogic ??= Scene.GetAllComponents<MainMenuLogic>().FirstOrDefault();
		LoopMusic ??= Scene.GetAllComponents<LoopMusic>().FirstOrDefault();

		if ( MainMenuLogic == null )
		{
			Log.Warning( "MenuMusicVisual: MainMenuLogic is not assigned." );
		}

		if ( LoopMusic == null )
		{
			Log.Warning( "MenuMusicVisual: LoopMusic is not assigned." );
		}

		syncMusic();
	}

	protected override void OnUpdate()
	{
		syncMusic();
	}

	private void syncMusic()
	{
		if ( MainMenuLogic == null || LoopMusic == null )
		{
			return;
		}

		// Every screen except Credits counts as wanting music.
		bool shouldPlay = MainMenuLogic.CurrentScreen != MenuScreen.Credits;
		if ( shouldPlay == musicPlaying )
		{
			return;
		}

		musicPlaying = shouldPlay;
		if ( shouldPlay )
		{
			LoopMusic.startPlayback();
		}
		else
		{
			LoopMusic.stopPlayback();
		}
	}
}
