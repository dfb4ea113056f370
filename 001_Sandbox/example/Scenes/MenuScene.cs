/*
 * Builds the main menu scene when its scene file loads: a screen panel with the title, a menu
 * object holding the logic, controllers and music, and two screens of sprite buttons and sliders.
 * The logic gets the intro and game scene files. The screens visual gets both screen roots to
 * switch between them. The settings screen starts disabled, so only the main screen shows at
 * first.
 */
using Sandbox.Main.Prefabs.Game.Hero.Visual.Audio;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;
using Sandbox.Main.Prefabs.UI.Menu.Visual;

namespace Sandbox001.Example.Scenes;

/// <summary>
/// The main menu: Play, Settings (music and sounds sliders, back), Credits and Quit, with its music.
/// </summary>
public static class MenuScene
{
	public static void Build( Scene scene )
	{
		// The first ScreenPanel of the scene shows the title and hosts the credits video overlay.
		var screen = GameScenes.Object( "Screen" );
		screen.Components.Create<ScreenPanel>();
		screen.Components.Create<MainMenuPanel>();

		var menu = GameScenes.Object( "Menu" );
		var logic = menu.Components.Create<MainMenuLogic>();
		logic.IntroScene = GameScenes.Intro;
		logic.GameScene = GameScenes.Game;
		menu.Components.Create<MainMenuController>();
		menu.Components.Create<CreditsVideoController>();
		menu.Components.Create<LoopMusic>().Music = GameScenes.Sound( "music" );
		menu.Components.Create<MenuMusicVisual>();

		var mainScreen = GameScenes.Object( "MainScreen" );
		// Buttons sit 12 apart from the top in the order Play, Settings, Credits, Quit, and each
		// button's object is named after its action.
		button( mainScreen, MenuButtonAction.Play, 40f );
		button( mainScreen, MenuButtonAction.Settings, 52f );
		button( mainScreen, MenuButtonAction.Credits, 64f );
		button( mainScreen, MenuButtonAction.Quit, 76f );

		var settingsScreen = GameScenes.Object( "SettingsScreen", enabled: false );
		slider( settingsScreen, AudioChannel.Music, 40f );
		slider( settingsScreen, AudioChannel.Sounds, 55f );
		button( settingsScreen, MenuButtonAction.MainMenu, 75f );

		var screens = menu.Components.Create<MenuScreensVisual>();
		screens.MainScreen = mainScreen;
		screens.SettingsScreen = settingsScreen;
	}

	private static void button( GameObject screen, MenuButtonAction action, float top )
	{
		var go = GameScenes.Object( action.ToString(), screen );
		go.Components.Create<ScreenPanel>();
		var button = go.Components.Create<MenuSpriteButton>();
		button.Action = action;
		button.Top = top;
		// Play gives the sprite path sprites/menu/Play.sprite.
		button.NormalSprite = GameScenes.Sprite( $"menu/{action}" );
	}

	private static void slider( GameObject screen, AudioChannel channel, float top )
	{
		// The Music channel names this object MusicSlider, and every slider shares the same track,
		// fill and knob sprites.
		var go = GameScenes.Object( $"{channel}Slider", screen );
		var slider = go.Components.Create<MenuSpriteSlider>();
		slider.Channel = channel;
		slider.Top = top;
		slider.TrackSprite = GameScenes.Sprite( "menu/track" );
		slider.FillSprite = GameScenes.Sprite( "menu/fill" );
		slider.KnobSprite = GameScenes.Sprite( "menu/knob" );
	}
}
