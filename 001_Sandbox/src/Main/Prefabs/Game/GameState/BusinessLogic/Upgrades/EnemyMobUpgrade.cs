/*
 * Scales one mob type's health, damage and attack speed by fixed percentages per level, acting
 * through the first MobSpawner in the scene. applyEffect hands the three percentages to that
 * spawner for TargetMob. statsForLevel shows the compound factors counted from level zero.
 * CanUpgrade also requires the spawner to report that mob as unlocked.
 */
using Sandbox.Main.Prefabs.Game.Mobs.Spawner.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;
using System;
using System.Collections.Generic;

namespace Sandbox.Main.Prefabs.Game.GameState.BusinessLogic.Upgrades;

/// <summary>
/// Multiplies health / damage / attack speed of the base mob a MobSpawner entry
/// points at. Requires that entry to be unlocked.
/// </summary>
public abstract class EnemyMobUpgrade : EnemyUpgrade {
    [Property] public GameObject TargetMob { get; set; }

    [Property] public float HealthPercentPerLevel { get; set; } = 20f;

    [Property] public float DamagePercentPerLevel { get; set; } = 20f;

    [Property] public float AttackSpeedPercentPerLevel { get; set; } = 20f;

    protected override void applyEffect() {
        var spawner = findSpawner();
        // Without a spawner or a target mob, nothing is sent to the spawner.
        if (spawner == null || TargetMob == null) {
            return;
        }

        spawner.applyHealthPercentToMob(TargetMob, HealthPercentPerLevel);
        spawner.applyDamagePercentToMob(TargetMob, DamagePercentPerLevel);
        spawner.applyAttackSpeedPercentToMob(TargetMob, AttackSpeedPercentPerLevel);
    }

    protected override IReadOnlyList<UpgradeStat> statsForLevel(int statLevel) {
        // Factors compound from level zero: at 20% and level 2, health shows 1.2 × 1.2 = 1.44.
        var health = MathF.Pow(1f + HealthPercentPerLevel / 100f, statLevel);
        var damage = MathF.Pow(1f + DamagePercentPerLevel / 100f, statLevel);
        // Attack delay shrinks instead of growing. The base is floored at 0.01, so a percent of
        // 100 or more still gives a positive factor; 20% at level 2 gives 0.8 × 0.8 = 0.64.
        var speed = MathF.Pow(MathF.Max(0.01f, 1f - AttackSpeedPercentPerLevel / 100f), statLevel);

        return new List<UpgradeStat> {
            new() { Label = "Здоровье", Value = UpgradeStatFormat.factorText(health) },
            new() { Label = "Урон", Value = UpgradeStatFormat.factorText(damage) },
            new() { Label = "Задержка атак", Value = UpgradeStatFormat.factorText(speed) },
        };
    }

    public override bool CanUpgrade {
        get {
            if (!base.CanUpgrade) {
                return false;
            }

            var spawner = findSpawner();
            return spawner != null && spawner.isUnlocked(TargetMob);
        }
    }
}
