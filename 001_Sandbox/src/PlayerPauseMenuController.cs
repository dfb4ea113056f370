/*
 * Each frame, turns an Escape press into a pause menu toggle unless a cutscene pause is active. It
 * also forwards the menu buttons to PlayerPauseMenuLogic.
 */
using Sandbox.Main.Prefabs.Game.Match.PauseMenu.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;

[Title("Player Pause Menu Controller")]
[Category("Match")]
public sealed class PlayerPauseMenuController : Component
{
	[Sandbox.RequireComponent]
	public PlayerPauseMenuLogic PlayerPauseMenuLogic { get; set; }

	protected override void OnUpdate()
	{
		if ( CutscenePause.IsActive( Scene ) )
			return;

		if ( !Input.EscapePressed )
			return;

		// Clearing the flag consumes the press, so Escape is handled once here.
		Input.EscapePressed = false;

		PlayerPauseMenuLogic.toggle();
	}

	public void onResumeClicked()
	{
		PlayerPauseMenuLogic.resume();
	}

	public void onMainMenuClicked()
	{
		PlayerPauseMenuLogic.goToMainMenu();
	}
}
