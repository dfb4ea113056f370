/*
 * Selects an enemy board option by integer index and returns a bool result.
 */
namespace Sandbox.Main.Prefabs.Game.GameState.BusinessLogic.Interfaces;

public interface IEnemyBoardInput {
	bool select(int index);
}
