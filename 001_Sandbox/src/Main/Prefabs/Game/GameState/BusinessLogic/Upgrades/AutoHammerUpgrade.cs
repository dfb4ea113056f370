using System;
using System.Collections.Generic;
using Sandbox.Main.Prefabs.Game.GameState.BusinessLogic.Interfaces.InterfacesData;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;

namespace Sandbox.Main.Prefabs.Game.GameState.BusinessLogic.Upgrades;

/// <summary>
/// Способность: молот сам бьет коконы рядом с игроком. Каждый уровень ускоряет удары
/// и расширяет радиус поиска.
/// </summary>
public sealed class AutoHammerUpgrade : EnemyUpgrade, IAutoHammerStrikeData
{
    /// <summary>Интервал между ударами на 1 уровне, секунд.</summary>
    [Property, Title( "Base Strike Interval (sec)" )]
    public float BaseStrikeInterval { get; set; } = 1f;
    /// <summary>Во сколько раз быстрее бьет молот с каждым уровнем. 1.5 = на 50% быстрее.</summary>
    [Property, Title( "Frequency Multiplier Per Level (xN)" )]
    public float FrequencyMultiplierPerLevel { get; set; } = 1.5f;
    /// <summary>Радиус поиска коконов вокруг игрока на 1 уровне.</summary>
    [Property, Title( "Base Search Radius From Player" )]
    public float BaseSearchRadius { get; set; } = 400f;
    /// <summary>Во сколько раз шире становится радиус с каждым уровнем. 1.2 = на 20% шире.</summary>
    [Property, Title( "Radius Multiplier Per Level (xN)" )]
    public float RadiusMultiplierPerLevel { get; set; } = 1.2f;

    /// <summary>
    /// Nothing is pushed on purchase. IsActive and SearchRadius are derived from Level each time
    /// they are read.
    /// </summary>
    protected override void applyEffect()
    {
    }

    protected override IReadOnlyList<UpgradeStat> statsForLevel( int statLevel )
    {
        // A level of zero or below means the upgrade is not taken, so both stats show as off
        // instead of a computed value.
        if ( statLevel <= 0 )
            return new List<UpgradeStat>
            {
                new UpgradeStat { Label = "Удар каждые", Value = "выкл" },
                new UpgradeStat { Label = "Радиус поиска", Value = "выкл" }
            };

        // A zero multiplier would make the interval infinite, and a negative one could flip its
        // sign, so either falls back to 1 (no speed-up).
        var multiplier = FrequencyMultiplierPerLevel <= 0f ? 1f : FrequencyMultiplierPerLevel;
        var levelsUp = statLevel - 1;
        // Level 1 keeps the base interval. With defaults, level 3 strikes every 1 / 1.5² ≈ 0.44 s.
        var interval = BaseStrikeInterval / MathF.Pow( multiplier, levelsUp );

        return new List<UpgradeStat>
        {
            new UpgradeStat { Label = "Удар каждые", Value = UpgradeStatFormat.seconds( interval ) },
            new UpgradeStat { Label = "Радиус поиска", Value = UpgradeStatFormat.number( searchRadiusForLevel( statLevel ) ) }
        };
    }

    /// <summary>Радиус поиска коконов на заданном уровне.</summary>
    private float searchRadiusForLevel( int upgradeLevel )
    {
        // Level zero or below, or a non-positive base radius, returns the base radius unscaled.
        if ( upgradeLevel <= 0 || BaseSearchRadius <= 0f )
            return BaseSearchRadius;

        var radiusMultiplier = RadiusMultiplierPerLevel;
        if ( radiusMultiplier <= 0f )
            radiusMultiplier = 1f;

        var levelsUp = Math.Max( 0, upgradeLevel - 1 );
        // With defaults, level 3 gives 400 × 1.2² = 576.
        return BaseSearchRadius * MathF.Pow( radiusMultiplier, levelsUp );
    }

    public override string UpgradeName => "AutoHammer";
    public override string Title => "Автомолот";
    public override string Description => "Молот сам бьёт коконы рядом с игроком";
    public override string Emoji => "🪄";

    /// <summary>Способность включена, когда апгрейд хоть раз взят.</summary>
    public bool IsActive => Level > 0;
    /// <summary>Текущий радиус поиска коконов вокруг игрока.</summary>
    public float SearchRadius => searchRadiusForLevel( Level );
}
