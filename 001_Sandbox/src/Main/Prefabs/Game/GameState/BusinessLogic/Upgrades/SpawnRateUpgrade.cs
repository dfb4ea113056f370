/*
 * Shortens the first MobSpawner's spawn interval by PercentPerLevel on each apply, and previews
 * the interval the next level would give.
 */
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;
using System;
using System.Collections.Generic;

namespace Sandbox.Main.Prefabs.Game.GameState.BusinessLogic.Upgrades;

/// <summary>
/// Each level reduces MobSpawner.SpawnInterval by a percentage.
/// </summary>
public sealed class SpawnRateUpgrade : EnemyUpgrade {
    [Property] public float PercentPerLevel { get; set; } = 15f;

    protected override void applyEffect() {
        findSpawner()?.increaseSpawnRatePercent(PercentPerLevel);
    }

    protected override IReadOnlyList<UpgradeStat> statsForLevel(int statLevel) {
        var spawner = findSpawner();
        if (spawner == null) {
            return emptyStats;
        }

        // Only the levels beyond the current one are applied to the live interval: from 2 s at
        // 15%, one more level shows 2 × 0.85 = 1.7 s. The spawner's minimum still bounds the
        // result.
        var factor = MathF.Pow(1f - PercentPerLevel / 100f, statLevel - Level);
        var interval = MathF.Max(spawner.MinSpawnInterval, spawner.SpawnInterval * factor);

        return new List<UpgradeStat> {
            new() { Label = "Появление каждые", Value = UpgradeStatFormat.seconds(interval) }
        };
    }

    public override string UpgradeName => "SpawnRate";

    public override string Title => "Нашествие";

    public override string Description => "Враги появляются чаще";

    public override string Emoji => "🌊";
}
