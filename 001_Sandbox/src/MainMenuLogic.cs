/// <summary>
/// Holds the main menu's screen state and starts play by loading IntroScene, or GameScene when no
/// intro is set. Static fields carry requests across scene loads. When both scenes are set, the
/// game scene is stored for the cutscene to take once. A pending credits flag makes the next menu
/// start on the credits screen.
/// </summary>
public sealed class MainMenuLogic : Component
{
	[Property]
	[Title("Intro Scene")]
	public SceneFile IntroScene { get; set; }

	[Property]
	[Title("Game Scene")]
	public SceneFile GameScene { get; set; }

	public MenuScreen CurrentScreen { get; private set; } = MenuScreen.Main;

	private static bool pendingCreditsOnLoad;

	private static SceneFile pendingGameSceneAfterIntro;

	protected override void OnStart()
	{
		if ( !pendingCreditsOnLoad )
			return;

		pendingCreditsOnLoad = false;
		CurrentScreen = MenuScreen.Credits;
	}

	public static void requestCreditsOnNextLoad()
	{
		pendingCreditsOnLoad = true;
	}

	public static void clearPendingCreditsOnLoad()
	{
		pendingCreditsOnLoad = false;
	}

	public static bool tryTakeGameSceneAfterIntro( out SceneFile scene )
	{
		scene = pendingGameSceneAfterIntro;
		// Clearing on take means a second call returns false, so a later cutscene cannot reuse the
		// chained scene.
		pendingGameSceneAfterIntro = null;
		return scene is not null;
	}

	public void play()
	{
		clearPendingCreditsOnLoad();

		var sceneToLoad = IntroScene ?? GameScene;
		if ( sceneToLoad is null ) {
			Log.Warning( "MainMenuLogic: IntroScene is not assigned in the inspector." );
			return;
		}

		if ( IntroScene is not null && GameScene is not null ) {
			pendingGameSceneAfterIntro = GameScene;
		}

		Scene.Load( sceneToLoad );
	}

	public void quit()
	{
		Sandbox.Game.Close();
	}

	public void openSettings()
	{
		CurrentScreen = MenuScreen.Settings;
	}

	public void openMainScreen()
	{
		CurrentScreen = MenuScreen.Main;
	}

	public void openCredits()
	{
		CurrentScreen = MenuScreen.Credits;
	}
}
