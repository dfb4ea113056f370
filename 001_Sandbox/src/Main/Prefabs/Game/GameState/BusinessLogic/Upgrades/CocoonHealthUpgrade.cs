/*
 * Makes cocoons tougher by multiplying the spawner's cocoon health and adding required hammer
 * clicks each time the effect is applied. The preview starts from the spawner's accumulated
 * values, not from base settings, and extrapolates from there.
 */
using System;
using System.Collections.Generic;
using Sandbox.Main.Prefabs.Game.Mobs.Spawner.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;
namespace Sandbox.Main.Prefabs.Game.GameState.BusinessLogic.Upgrades;

/// <summary>Увеличивает здоровье новых коконов и количество ударов молота для их уничтожения.</summary>
public sealed class CocoonHealthUpgrade : EnemyUpgrade
{
    [Property]
    public float HealthMultiplierPerLevel { get; set; } = 1.2f;
    [Property, Title( "Clicks Required Per Level (+N)" )]
    public int ClicksRequiredPerLevel { get; set; } = 1;

    /// <summary>
    /// Without a spawner this skips quietly, with no log.
    /// </summary>
    protected override void applyEffect()
    {
        var spawner = findSpawner();
        if ( spawner is null )
        {
            return;
        }

        spawner.multiplyCocoonHealth( HealthMultiplierPerLevel );
        spawner.increaseCocoonClicks( ClicksRequiredPerLevel );
    }

    protected override IReadOnlyList<UpgradeStat> statsForLevel( int statLevel )
    {
        var spawner = findSpawner();
        if ( spawner is null )
        {
            // The preview depends on live spawner values, so it has nothing to show without a
            // spawner.
            return emptyStats;
        }

        // The spawner already holds the effect of the current Level, so only the levels beyond it
        // are added. Example: multiplier 1.2 and click bonus 1 at Level 1, previewing level 2,
        // gives 1.2 × 1.2 = 1.44 health and 1 + 1 = 2 extra clicks.
        var levelsUp = statLevel - Level;
        var healthFactor = spawner.CocoonHealthMultiplier * MathF.Pow( HealthMultiplierPerLevel, levelsUp );
        var extraClicks = spawner.CocoonClicksBonus + levelsUp * ClicksRequiredPerLevel;

        return new List<UpgradeStat>
        {
            new UpgradeStat { Label = "Здоровье коконов", Value = UpgradeStatFormat.factorText( healthFactor ) },
            new UpgradeStat { Label = "Доп. удары", Value = UpgradeStatFormat.number( extraClicks ) }
        };
    }

    public override string UpgradeName => "CocoonHealth";
    public override string Title => "Панцирь кокона";
    public override string Description => "Коконы прочнее. Игроку сложнее их уничтожить";
    public override string Emoji => "🥚";
}
