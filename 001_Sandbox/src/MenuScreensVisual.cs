/*
 * Enables the main or the settings screen object to match the menu's current screen, and disables
 * both on any other screen, such as Credits. It resolves the menu logic like the other menu
 * visuals, warns at start for each missing reference, and reapplies visibility every frame.
 */
using System.Linq;

public sealed class MenuScreensVisual : Component
{
    [Property, Group( "COMPONENTS" ), Title( "Main Menu Logic" )]
    public MainMenuLogic MainMenuLogic { get; set; }

    [Property, Group( "SCREENS" ), Title( "Main Screen" )]
    public GameObject MainScreen { get; set; }

    [Property, Group( "SCREENS" ), Title( "Settings Screen" )]
    public GameObject SettingsScreen { get; set; }

	protected override void OnStart()
	{
		MainMenuLogic ??= Components.Get<MainMenuLogic>();
		MainMenuLogic ??= Scene.GetAllComponents<MainMenuLogic>().FirstOrDefault();

		if ( MainMenuLogic == null )
		{
			Log.Warning( "MenuScreensVisual: MainMenuLogic is not assigned." );
		}

		if ( MainScreen == null )
		{
			Log.Warning( "MenuScreensVisual: Main Screen GameObject is not assigned." );
		}

		if ( SettingsScreen == null )
		{
			Log.Warning( "MenuScreensVisual: Settings Screen GameObject is not assigned." );
		}

		applyScreenVisibility();
	}

	protected override void OnUpdate()
	{
		if ( MainMenuLogic == null )
		{
			return;
		}

		applyScreenVisibility();
	}

	private void applyScreenVisibility()
	{
		if ( MainMenuLogic == null )
		{
			return;
		}

		MenuScreen screen = MainMenuLogic.CurrentScreen;

		bool showMain = screen == MenuScreen.Main;
		bool showSettings = screen == MenuScreen.Settings;

		// Enabled is written only when it differs, so screens that already match are left
		// untouched each frame; a null screen object is skipped.
		if ( MainScreen != null && MainScreen.Enabled != showMain )
		{
			MainScreen.Enabled = showMain;
		}

		if ( SettingsScreen != null && SettingsScreen.Enabled != showSettings )
		{
			SettingsScreen.Enabled = showSettings;
		}
	}
}
