/*
 * Raises the multiplier on the first EnemyPoints component in the scene by MultiplierPerLevel each
 * time the upgrade is applied, and shows the resulting factor on the upgrade card.
 */
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;
using System.Collections.Generic;

namespace Sandbox.Main.Prefabs.Game.GameState.BusinessLogic.Upgrades;

/// <summary>
/// Each level increases EnemyPoints.Multiplier by the configured amount.
/// </summary>
public sealed class EnemyPointsMultiplierUpgrade : EnemyUpgrade {
    [Property] public float MultiplierPerLevel { get; set; } = 0.25f;

    protected override void applyEffect() {
        var enemyPoints = findEnemyPoints();
        if (enemyPoints == null) {
            return;
        }

        enemyPoints.increaseMultiplier(MultiplierPerLevel);
    }

    protected override IReadOnlyList<UpgradeStat> statsForLevel(int statLevel) {
        // The preview grows linearly, not by compounding: 0.25 per level at level 2 shows 1 + 2 ×
        // 0.25 = 1.5.
        return new List<UpgradeStat> {
            new() { Label = "Очки за врагов", Value = UpgradeStatFormat.factorText(1f + statLevel * MultiplierPerLevel) }
        };
    }

    public override string UpgradeName => "EnemyPointsMultiplier";

    public override string Title => "Жадность";

    public override string Description => "Враги приносят больше очков";

    public override string Emoji => "💎";
}
