/*
 * Raises the spawner's cap on living mobs by AmountPerLevel each time the upgrade is applied, and
 * does nothing when the scene has no MobSpawner.
 */
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;
using System.Collections.Generic;

namespace Sandbox.Main.Prefabs.Game.GameState.BusinessLogic.Upgrades;

/// <summary>
/// Each level raises MobSpawner.MaxAliveMobs by the configured amount.
/// </summary>
public sealed class MaxEnemiesUpgrade : EnemyUpgrade {
    [Property] public int AmountPerLevel { get; set; } = 5;

    protected override void applyEffect() {
        findSpawner()?.increaseMaxAlive(AmountPerLevel);
    }

    protected override IReadOnlyList<UpgradeStat> statsForLevel(int statLevel) {
        var spawner = findSpawner();
        if (spawner == null) {
            return emptyStats;
        }

        // Counts from the spawner's live cap, not from zero: with a cap of 10, Level 1 and 5 per
        // level, the next level shows 10 + 1 × 5 = 15.
        var max = spawner.MaxAliveMobs + (statLevel - Level) * AmountPerLevel;

        return new List<UpgradeStat> {
            new() { Label = "Максимум врагов", Value = UpgradeStatFormat.number(max) }
        };
    }

    public override string UpgradeName => "MaxEnemies";

    public override string Title => "Орда";

    public override string Description => "Больше врагов одновременно";

    public override string Emoji => "👾";
}
