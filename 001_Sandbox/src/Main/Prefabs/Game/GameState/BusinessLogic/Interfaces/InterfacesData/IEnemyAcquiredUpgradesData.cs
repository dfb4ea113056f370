/*
 * Read-only list of AcquiredUpgradeInfo entries for the enemy side, in the same shape the
 * hero-side interface uses.
 */
using System.Collections.Generic;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Interfaces.InterfacesData;

namespace Sandbox.Main.Prefabs.Game.GameState.BusinessLogic.Interfaces.InterfacesData;

public interface IEnemyAcquiredUpgradesData {
	IReadOnlyList<AcquiredUpgradeInfo> AcquiredUpgrades { get; }
}
