using Sandbox.UI;

namespace Sandbox003.Example.Scenes;

public static partial class WorldScene
{
	/// <summary>The HUD object (HUDSystem keeps a scene object named "HUD" instead of cloning its prefab).</summary>
	private static void BuildHud()
	{
		var hud = GameScenes.Object( "HUD" );
		hud.Components.Create<ScreenPanel>();
		hud.Components.Create<HUDHealth>();
		hud.Components.Create<HUDHunger>();
		hud.Components.Create<HUDStamina>();
		hud.Components.Create<HUDWeaponName>();
		hud.Components.Create<HUDInteractHint>();
		hud.Components.Create<HUDInventory>();
		hud.Components.Create<HUDSpeedGauge>();
		hud.Components.Create<HUDEscapeMenu>().MainMenuScene = GameScenes.MainMenu;
		hud.Components.Create<HUDEncyclopedia>();
		hud.Components.Create<TrainStationPanel>();
	}
}
