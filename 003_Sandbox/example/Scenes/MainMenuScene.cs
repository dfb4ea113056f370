using Sandbox.UI;

namespace Sandbox003.Example.Scenes;

/// <summary>The main menu: START (the world), JOIN (the lobby list) and LEAVE.</summary>
public static class MainMenuScene
{
	public static void Build( Scene scene )
	{
		var menu = GameScenes.Object( "MainMenu" );
		menu.Components.Create<ScreenPanel>();
		menu.Components.Create<MainMenu>().WorldScene = GameScenes.World;
	}
}
