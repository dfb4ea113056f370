/*
 * Hero counterpart of IEnemyStateCommands with the same three debug members, typed to
 * IHeroUpgrade: fill the points bar, list upgrades, and apply one by name.
 */
using System.Collections.Generic;
using Sandbox.Main.Prefabs.Game.Hero.BusinessLogic.Upgrades;

namespace Sandbox.Main.Prefabs.Game.Hero.BusinessLogic.Interfaces.Commands;

public interface IHeroProgressionCommands {
	bool debugFillPointsBar();
	IReadOnlyList<IHeroUpgrade> debugGetUpgrades();
	bool debugApplyUpgrade(string upgradeName);
}
