/*
 * Makes the boss stronger per level by passing seven per-level settings to the first BossSummoner
 * found in the scene. applyEffect forwards the raw settings to applyBossUpgrade, and the summoner
 * decides how they combine. statsForLevel builds its preview from these settings alone,
 * compounding them over statLevel levels, and never reads the summoner's current state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sandbox.Main.Prefabs.Game.Bosses.Shared.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;
namespace Sandbox.Main.Prefabs.Game.GameState.BusinessLogic.Upgrades;

/// <summary>
/// Усиление босса с каждым уровнем: здоровье, урон, скорость, размер удара,
/// дальность рывка, время на поле и скорость атаки.
/// </summary>
public sealed class BossUpgrade : EnemyUpgrade
{
    /// <summary>
    /// The percent settings are added to 1 and compounded per level in the preview: 20 at level 3
    /// gives 1.2^3 ≈ 1.728.
    /// </summary>
    [Property]
    public float HealthPercentPerLevel { get; set; } = 20f;
    [Property]
    public float DamagePercentPerLevel { get; set; } = 20f;
    [Property]
    public float SpeedPercentPerLevel { get; set; } = 15f;
    /// <summary>
    /// This is a direct multiplier, not a percent: 1.25 at level 2 gives 1.25^2 = 1.5625.
    /// </summary>
    [Property]
    public float SlashScaleMultiplierPerLevel { get; set; } = 1.25f;
    [Property]
    public float DashDistancePercentPerLevel { get; set; } = 20f;
    /// <summary>
    /// Seconds added linearly per level, not compounded: 10 at level 3 shows 30 seconds.
    /// </summary>
    [Property]
    public float TimeLimitPerLevel { get; set; } = 10f;
    /// <summary>
    /// This shortens the delay between attacks, so it is subtracted from 1: 10 leaves 0.9 of the
    /// delay per level.
    /// </summary>
    [Property]
    public float AttackSpeedPercentPerLevel { get; set; } = 10f;

    protected override void applyEffect()
    {
        // When no summoner exists the upgrade only logs a warning, and this call applies nothing.
        var summoner = findBossSummoner();
        if ( summoner is null )
        {
            Log.Warning( "[BossUpgrade] BossSummoner not found in scene" );
            return;
        }

        summoner.applyBossUpgrade(
            HealthPercentPerLevel,
            DamagePercentPerLevel,
            SpeedPercentPerLevel,
            SlashScaleMultiplierPerLevel,
            DashDistancePercentPerLevel,
            TimeLimitPerLevel,
            AttackSpeedPercentPerLevel
        );
    }

    protected override IReadOnlyList<UpgradeStat> statsForLevel( int statLevel )
    {
        // At statLevel 0 every factor is 1 and the time limit is 0.
        var healthFactor = MathF.Pow( 1f + HealthPercentPerLevel / 100f, statLevel );
        var damageFactor = MathF.Pow( 1f + DamagePercentPerLevel / 100f, statLevel );
        var speedFactor = MathF.Pow( 1f + SpeedPercentPerLevel / 100f, statLevel );
        var slashFactor = MathF.Pow( SlashScaleMultiplierPerLevel, statLevel );
        var dashFactor = MathF.Pow( 1f + DashDistancePercentPerLevel / 100f, statLevel );
        // The 0.01 floor keeps the per-level factor positive when the percent reaches 100 or more.
        // With 10 percent at level 2 this gives 0.9^2 = 0.81.
        var attackIntervalFactor = MathF.Pow( MathF.Max( 0.01f, 1f - AttackSpeedPercentPerLevel / 100f ), statLevel );
        var timeLimit = statLevel * TimeLimitPerLevel;

        return new List<UpgradeStat>
        {
            new UpgradeStat { Label = "Здоровье босса", Value = UpgradeStatFormat.factorText( healthFactor ) },
            new UpgradeStat { Label = "Урон босса", Value = UpgradeStatFormat.factorText( damageFactor ) },
            new UpgradeStat { Label = "Скорость босса", Value = UpgradeStatFormat.factorText( speedFactor ) },
            new UpgradeStat { Label = "Размер удара", Value = UpgradeStatFormat.factorText( slashFactor ) },
            new UpgradeStat { Label = "Дальность рывка", Value = UpgradeStatFormat.factorText( dashFactor ) },
            new UpgradeStat { Label = "Время на поле", Value = UpgradeStatFormat.seconds( timeLimit ) },
            new UpgradeStat { Label = "Задержка атак", Value = UpgradeStatFormat.factorText( attackIntervalFactor ) }
        };
    }

    private BossSummoner? findBossSummoner()
    {
        // If the scene holds several summoners, only the first one enumerated gets the upgrade. If
        // it holds none, this returns null.
        return Scene.GetAllComponents<BossSummoner>().FirstOrDefault();
    }

    public override string UpgradeName => "Boss";
    public override string Title => "Тиран";
    public override string Description => "Босс становится опаснее во всём";
    public override string Emoji => "👑";
}
