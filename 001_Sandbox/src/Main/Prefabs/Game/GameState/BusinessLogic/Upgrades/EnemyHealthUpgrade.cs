/*
 * Raises enemy health through the spawner by a percent that grows by a fixed step each level. The
 * preview multiplies those per-level percents together.
 */
using System.Collections.Generic;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;

namespace Sandbox.Main.Prefabs.Game.GameState.BusinessLogic.Upgrades;

/// <summary>
/// +15% к здоровью врагов. На каждом следующем уровне процент растет на
/// PercentGrowthPerLevel (ур.2 = +20%, ур.3 = +25%, ...).
/// </summary>
public sealed class EnemyHealthUpgrade : EnemyUpgrade
{
    [Property, Title( "Base Percent" )]
    public float BasePercent { get; set; } = 15f;
    [Property, Title( "Percent Growth Per Level" )]
    public float PercentGrowthPerLevel { get; set; } = 5f;

    protected override void applyEffect()
    {
        // Skipped silently when no spawner is found. How the percent is applied is up to
        // applyHealthPercent.
        findSpawner()?.applyHealthPercent( percentForNextLevel() );
    }

    protected override IReadOnlyList<UpgradeStat> statsForLevel( int statLevel )
    {
        var factor = 1f;
        // With the defaults, level 3 gives 1.15 × 1.20 × 1.25 = 1.725. A statLevel of 0 or less
        // skips the loop and shows 1.
        for ( var i = 0; i < statLevel; i++ )
            factor *= 1f + ( BasePercent + PercentGrowthPerLevel * i ) / 100f;

        return new List<UpgradeStat>
        {
            new UpgradeStat { Label = "Здоровье врагов", Value = UpgradeStatFormat.factorText( factor ) }
        };
    }

    /// <summary>Процент для следующего уровня — статическая формула, не требует спавнера.</summary>
    private float percentForNextLevel()
    {
        // Level 1 gives 15 + 5 = 20. The clamp keeps a negative setting from producing a negative
        // percent.
        var percent = BasePercent + PercentGrowthPerLevel * Level;
        return percent < 0f ? 0f : percent;
    }

    public override string UpgradeName => "EnemyHealth";
    public override string Title => "Живучесть";
    public override string Description => "Врагов сложнее убить";
    public override string Emoji => "🛡️";
}
