/*
 * One enemy upgrade: its unlock scale level, current and maximum level, display text and emoji,
 * stat lines, a next-level preview, and apply, which puts it into effect.
 */
using System.Collections.Generic;

namespace Sandbox.Main.Prefabs.Game.GameState.BusinessLogic.Upgrades;

public interface IEnemyUpgrade {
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
	/// <summary>
	/// apply returns nothing, and CanUpgrade is the only readiness check this contract exposes.
	/// </summary>
	void apply();
}
