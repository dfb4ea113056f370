/*
 * Write side of enemy points: one method that adds an integer value.
 */
namespace Sandbox.Main.Prefabs.Game.GameState.BusinessLogic.Interfaces;

public interface IEnemyPoints {
	void addPoints(int value);
}
