using Sandbox;

/// <summary>
/// Accès aux overlays moteur sans ambiguïté avec la propriété d’instance
/// <code style="color: #DCDCDC; background-color: #111111; padding: 4px;">Component.Game</code>
/// dans les Razor.
/// </summary>
public static class GameOverlayAccess
{
	public static void ShowBinds()
	{
		Sandbox.Game.Overlay.ShowBinds();
	}

	public static void ShowSettingsModal( string page )
	{
		Sandbox.Game.Overlay.ShowSettingsModal( page );
	}

	public static void LoadScene( SceneFile scene )
	{
		Sandbox.Game.ActiveScene.Load( scene );
	}
}
