/*
 * Exposes one read-only flag, CanSelect, to check whether board selection is allowed at the
 * moment.
 */
namespace Sandbox.Main.Prefabs.Game.GameState.BusinessLogic.Interfaces;

public interface IEnemyBoardInputGate {
	bool CanSelect { get; }
}
