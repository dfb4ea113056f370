/*
 * Turns a sprite button's action value into the matching MainMenuController call. The controller
 * is taken from the parent object first, then from the first one in the scene. A click that
 * arrives while no controller was found only logs a warning.
 */
using System.Linq;

public sealed class MenuSpriteButtonController : Component
{
	[Property, Group( "COMPONENTS" ), Title( "Main Menu Controller" )]
	public MainMenuController MainMenuController { get; set; }

	protected override void OnStart()
	{
		MainMenuController ??= GameObject.Parent?.Components.Get<MainMenuController>();
		MainMenuController ??= Scene.GetAllComponents<MainMenuController>().FirstOrDefault();
	}

	public void onClicked( MenuButtonAction action )
	{
		if ( MainMenuController == null )
		{
			Log.Warning( "MenuSpriteButtonController: MainMenuController is not assigned." );
			return;
		}

		// Any action value not listed here falls through the switch with no effect.
		switch ( action )
		{

			case MenuButtonAction.Play:
				MainMenuController.onPlayClicked();
                break;

			case MenuButtonAction.Quit:
				MainMenuController.onQuitClicked();
				break;

			case MenuButtonAction.Settings:
				MainMenuController.onSettingsClicked();
                break;

			case MenuButtonAction.MainMenu:
				MainMenuController.onMainMenuClicked();
				break;

			case MenuButtonAction.Credits:
				MainMenuController.onCreditsClicked();
				break;

		}
	}
}
