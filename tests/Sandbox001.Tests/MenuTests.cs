/*
 * Uses the console host's clicks, keys and mouse moves to check the menu: Play, Quit, the Settings
 * and main screens, the volume sliders and their saved file, the credits video, and the music
 * volume. Volumes are read from the shared SoundSettings and put back afterwards.
 */
using System.Reflection;
using Sandbox.Main.Prefabs.Game.Hero.Visual.Audio;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;
using Sandbox001.Example.Scenes;

namespace Sandbox001.Tests;

public class MenuTests
{
	[Fact]
	public void PlayLoadsTheIntroWhoseFinishLoadsTheGame()
	{
		var host = Start.Load( GameScenes.Menu );
		host.Run( "click Play" );
		Assert.NotNull( Start.Get<CutsceneLogic>() );

		// Two next clicks and finish leave the intro and load the game, which has a single player.
		host.Run( "click next", "click next", "click finish" );
		Assert.Null( Start.Get<CutsceneLogic>() );
		Assert.Single( Game.ActiveScene.FindAllWithTag( "player" ) );
	}

	[Fact]
	public void QuitClosesTheGame()
	{
		var host = Start.Load( GameScenes.Menu );
		// Execute runs the command without the extra frame that Run adds, and Quit alone finishes
		// the host.
		host.Execute( "click Quit" );
		Assert.True( host.Finished );
	}

	[Fact]
	public void SettingsAndBackSwitchTheScreens()
	{
		var host = Start.Load( GameScenes.Menu );
		var screens = Start.Get<MenuScreensVisual>();

		host.Run( "click Settings" );
		Assert.True( screens.SettingsScreen.Enabled );
		Assert.False( screens.MainScreen.Enabled );

		host.Run( "click MainMenu" );
		Assert.True( screens.MainScreen.Enabled );
		Assert.False( screens.SettingsScreen.Enabled );
	}

	[Fact]
	public void AClickOrADragOnASliderSetsItsVolumeWhichTheMouseUpSavesAndTheSliderShowsAgain()
	{
		var host = Start.Load( GameScenes.Menu );
		// The music slider spans x 960-1536 at y 432-475, the sounds slider the same x at y 594-637.
		host.Run( "click Settings", "mouse 1104 450", "click", "mouse 1392 610", "down", "mouse 1248 610" );
		// The slider is 576 pixels wide from x 960. A click at 1104 gives (1104 - 960) / 576 =
		// 0.25 for music. Dragging the sounds slider to 1248 gives 288 / 576 = 0.5.
		Assert.Equal( (0.25f, 0.5f), (SoundSettings.getVolume( AudioChannel.Music ), SoundSettings.getVolume( AudioChannel.Sounds )) );

		host.Run( "up", "click MainMenu", "click Settings" );
		// Releasing the mouse writes both volumes to sound_settings.json in the test's fresh data
		// folder.
		Assert.Equal( "{\"SoundsVolume\":0.5,\"MusicVolume\":0.25}", FileSystem.Data.ReadAllText( "sound_settings.json" ) );
		// The first fill clip found is the music slider's: 0.25 of 576 pixels is 144.
		Assert.Equal( 144f, ConsoleHost.FindPanel( "fill-clip" ).Box.Rect.Width );
		// Both volumes go back to 1, the value the music test expects at load.
		SoundSettings.setVolume( AudioChannel.Music, 1f );
		SoundSettings.setVolume( AudioChannel.Sounds, 1f );
	}

	[Fact]
	public void CreditsPlayTheVideoUntilEscapeAndReturnAtOnceWithoutOne()
	{
		var host = Start.Load( GameScenes.Menu );
		var menu = Start.Get<MainMenuLogic>();

		host.Run( "click Credits" );
		Assert.Equal( MenuScreen.Credits, menu.CurrentScreen );
		Assert.True( Start.Get<CreditsVideoOverlayRoot>().IsVisible );
		host.Run( "escape" );
		Assert.Equal( MenuScreen.Main, menu.CurrentScreen );
		Assert.False( Start.Get<CreditsVideoOverlayRoot>().IsVisible );

		var credits = Start.Get<CreditsVideoController>();
		// With a missing file and no fallbacks, Credits returns to the main screen at once.
		credits.VideoFile = "media/missing.mp4";
		credits.FallbackVideoFiles.Clear();
		host.Run( "click Credits" );
		Assert.Equal( MenuScreen.Main, menu.CurrentScreen );
	}

	[Fact]
	public void MusicVolumeFollowsTheMusicSetting()
	{
		var host = Start.Load( GameScenes.Menu );
		// LoopMusic keeps its player in the non-public musicPlayer field, read here by reflection.
		var player = (MusicPlayer)typeof( LoopMusic ).GetField( "musicPlayer", BindingFlags.Instance | BindingFlags.NonPublic )
			.GetValue( Start.Get<LoopMusic>() );
		Assert.Equal( 1f, player.Volume );

		SoundSettings.setVolume( AudioChannel.Music, 0.4f );
		host.Tick( 1 );
		// One frame passes the music setting of 0.4 on to the player's Volume.
		Assert.Equal( 0.4f, player.Volume );
		SoundSettings.setVolume( AudioChannel.Music, 1f );
	}
}
