/*
 * Hero upgrade contract with the same members as IEnemyUpgrade: unlock scale level, current and
 * maximum level, display text and emoji, stat lines, a next-level preview, and apply.
 */
using System.Collections.Generic;

namespace Sandbox.Main.Prefabs.Game.Hero.BusinessLogic.Upgrades;

public interface IHeroUpgrade {
	int UnlockScaleLevel { get; }
	int Level { get; }
	int MaxLevel { get; }
	bool CanUpgrade { get; }
	string UpgradeName { get; }
	string Title { get; }
	string Description { get; }
	string Emoji { get; }
	IReadOnlyList<string> StatLines { get; }
	IReadOnlyList<string> NextLevelPreview { get; }
	void apply();
}
