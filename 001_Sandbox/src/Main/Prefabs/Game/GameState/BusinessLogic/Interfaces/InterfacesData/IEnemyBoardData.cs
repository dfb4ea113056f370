/*
 * Read-only enemy upgrade board: a level, whether a board exists, and its list of
 * EnemyUpgradeOption entries.
 */
using System.Collections.Generic;

namespace Sandbox.Main.Prefabs.Game.GameState.BusinessLogic.Interfaces.InterfacesData;

public interface IEnemyBoardData {
	int Level { get; }
	bool HasBoard { get; }
	IReadOnlyList<EnemyUpgradeOption> Options { get; }
}
