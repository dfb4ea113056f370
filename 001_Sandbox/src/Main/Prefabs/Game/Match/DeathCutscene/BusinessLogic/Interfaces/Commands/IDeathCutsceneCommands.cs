/*
 * Starts the death cutscene and returns a bool result.
 */
namespace Sandbox.Main.Prefabs.Game.Match.DeathCutscene.BusinessLogic.Interfaces.Commands;

public interface IDeathCutsceneCommands {
	bool play();
}
