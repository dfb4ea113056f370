using Sandbox.Main.Prefabs.Game.Bosses.Shared.Visual.Camera;
using Sandbox.Main.Prefabs.Game.Bosses.Shared.Visual.UI;
using Sandbox.Main.Prefabs.Game.GameState.Visual.UI;
using Sandbox.Main.Prefabs.Game.Hero.Visual.UI;
using Sandbox.Main.Prefabs.Game.Match.DeathCutscene.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Match.DeathCutscene.Visual.UI;
using Sandbox.Main.Prefabs.Game.Match.LoseCutscene.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Match.LoseCutscene.Visual.Camera;
using Sandbox.Main.Prefabs.Game.Match.LoseCutscene.Visual.Effects;
using Sandbox.Main.Prefabs.Game.Match.LoseCutscene.Visual.UI;
using Sandbox.Main.Prefabs.Game.Match.PauseMenu.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Match.PauseMenu.Visual.UI;
using Sandbox.Main.Prefabs.Game.Match.Timer.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Match.Timer.Visual.UI;

namespace Sandbox001.Example.Scenes;

public sealed partial class GameScene
{
	/// <summary>
	/// The match's end and what the player sees of it: the timer whose end loses (the rocket takes the
	/// hero away), the hero's death that wins (the screen goes black), the pause menu, the camera's
	/// follow and the HUD.
	/// </summary>
	partial void addMatchEnd()
	{
		Camera.Components.Create<BossCameraDirector>();
		Camera.Components.Create<LoseCutsceneCameraVisual>();

		// A short match, so the example reaches the timer's end while the hero still stands.
		Match.Components.Create<MatchTimer>().Duration = 60f;
		Match.Components.Create<DeathCutscene>();
		var rocket = GameScenes.Object( "Rocket" );
		rocket.Components.Create<LoseCutsceneRocketFireVisual>().FireSprites = [GameScenes.Sprite( "rocket/fire" )];
		Match.Components.Create<LoseCutscene>().Rocket = rocket;

		var pauseMenu = GameScenes.Object( "PauseMenu", Match );
		pauseMenu.Components.Create<ScreenPanel>();
		pauseMenu.Components.Create<PlayerPauseMenuLogic>().MainMenuScene = GameScenes.Menu;
		pauseMenu.Components.Create<PlayerPauseMenuController>();
		pauseMenu.Components.Create<PlayerPauseMenuPanel>();

		var hud = GameScenes.Object( "Hud" );
		hud.Components.Create<ScreenPanel>();
		hud.Components.Create<Hud>();
		hud.Components.Create<MatchTimerHud>();
		hud.Components.Create<HeroAcquiredUpgradesHud>();
		hud.Components.Create<EnemyAcquiredUpgradesHud>();
		hud.Components.Create<HeroBossDamageNumbersHud>();
		hud.Components.Create<BossHealthHud>();
		hud.Components.Create<BossPlayerEdgeIndicator>();
		hud.Components.Create<DeathCutsceneBlackoutHud>();
		hud.Components.Create<LoseCutsceneEndScreenHud>();
	}
}
