/*
 * Picks one upgrade from a board list and also receives the hero's health data, so a strategy can
 * take current and maximum health into account when choosing.
 */
using System.Collections.Generic;
using Sandbox.Main.Prefabs.Game.Hero.BusinessLogic.Interfaces.InterfacesData;
using Sandbox.Main.Prefabs.Game.Hero.BusinessLogic.Upgrades;

namespace Sandbox.Main.Prefabs.Game.Hero.BusinessLogic.Upgrades.Choice;

public interface IHeroUpgradeChoiceStrategy {
	IHeroUpgrade choose(List<IHeroUpgrade> board, IHeroHealthData health);
}
