/*
 * Read-only list of AcquiredUpgradeInfo entries for the hero, matching the enemy-side interface.
 */
using System.Collections.Generic;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Interfaces.InterfacesData;

namespace Sandbox.Main.Prefabs.Game.Hero.BusinessLogic.Interfaces.InterfacesData;

public interface IHeroAcquiredUpgradesData {
	IReadOnlyList<AcquiredUpgradeInfo> AcquiredUpgrades { get; }
}
