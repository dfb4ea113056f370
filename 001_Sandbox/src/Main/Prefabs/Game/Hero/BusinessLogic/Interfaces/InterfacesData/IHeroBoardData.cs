/*
 * Read-only hero upgrade board: a presence flag, the options, the chosen index and a closing flag.
 */
using System.Collections.Generic;

namespace Sandbox.Main.Prefabs.Game.Hero.BusinessLogic.Interfaces.InterfacesData;

public interface IHeroBoardData {
	bool HasBoard { get; }
	IReadOnlyList<HeroUpgradeOption> Options { get; }
	int ChosenIndex { get; }
	bool IsClosing { get; }
}
