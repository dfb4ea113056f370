/*
 * Debug hooks on enemy progression: fill the points bar, list the upgrades, and apply one upgrade
 * looked up by its name string, with bool results for the two actions.
 */
using System.Collections.Generic;
using Sandbox.Main.Prefabs.Game.GameState.BusinessLogic.Upgrades;

namespace Sandbox.Main.Prefabs.Game.GameState.BusinessLogic.Interfaces.Commands;

public interface IEnemyStateCommands {
	bool debugFillPointsBar();
	IReadOnlyList<IEnemyUpgrade> debugGetUpgrades();
	bool debugApplyUpgrade(string upgradeName);
}
