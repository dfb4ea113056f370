using Sandbox.Main.Prefabs.Game.Match.PauseMenu.BusinessLogic.Interfaces.InterfacesData;

namespace Sandbox.Main.Prefabs.Game.Match.PauseMenu.BusinessLogic;

/// <summary>
/// The player's pause menu: while open it requests the pause from GamePause, and its panel slides
/// in real time, because the pause brings game time to a stop.
/// </summary>
[Title( "Player Pause Menu Logic" )]
[Category( "Match" )]
public sealed class PlayerPauseMenuLogic : Component,
	IPlayerPauseMenuData
{
	[Property, Title( "Main Menu Scene" )] public SceneFile MainMenuScene { get; set; }

	[Property, Range( 0f, 2f ), Title( "Slide Duration (seconds)" ), DefaultValue( 0.25f )]
	public float SlideDuration { get; set; } = 0.25f;

	public bool IsPauseRequested { get; private set; }
	public float PanelFraction { get; private set; }
	public bool IsVisible => IsPauseRequested || PanelFraction > 0f;

	protected override void OnUpdate()
	{
		var step = SlideDuration > 0f ? RealTime.Delta / SlideDuration : 1f;
		PanelFraction = System.Math.Clamp( PanelFraction + (IsPauseRequested ? step : -step), 0f, 1f );
	}

	public void toggle()
	{
		IsPauseRequested = !IsPauseRequested;
	}

	public void resume()
	{
		IsPauseRequested = false;
	}

	public void goToMainMenu()
	{
		if ( MainMenuScene == null )
		{
			Log.Warning( "PlayerPauseMenuLogic: MainMenuScene is not assigned in the inspector." );
			return;
		}

		// The menu opens on its main screen, not on credits left requested by a cutscene.
		MainMenuLogic.clearPendingCreditsOnLoad();
		Scene.Load( MainMenuScene );
	}
}
