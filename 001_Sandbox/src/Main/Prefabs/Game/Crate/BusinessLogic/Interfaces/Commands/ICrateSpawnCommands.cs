/*
 * Spawns a crate at a given distance from the player and returns a bool result.
 */
namespace Sandbox.Main.Prefabs.Game.Crate.BusinessLogic.Interfaces.Commands;

public interface ICrateSpawnCommands {
	bool spawnFromPlayer(float distance);
}
