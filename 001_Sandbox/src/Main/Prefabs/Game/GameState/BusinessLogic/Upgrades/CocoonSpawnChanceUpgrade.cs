/*
 * Raises the spawner's chance of leaving a cocoon by a fixed amount each time the effect applies.
 * The preview projects the chance for the requested level and shows it relative to the spawner's
 * base chance.
 */
using System;
using System.Collections.Generic;
using Sandbox.Main.Prefabs.Game.Mobs.Spawner.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;
namespace Sandbox.Main.Prefabs.Game.GameState.BusinessLogic.Upgrades;

/// <summary>
/// Увеличивает вероятность появления кокона вместо обычного спавна врага.
/// Каждый уровень добавляет ChancePerLevel (по умолчанию +0.15, то есть +15%).
/// </summary>
public sealed class CocoonSpawnChanceUpgrade : EnemyUpgrade
{
    [Property]
    public float ChancePerLevel { get; set; } = 0.15f;

    protected override void applyEffect()
    {
        // Without a spawner the increase is dropped without any log.
        findSpawner()?.increaseCocoonSpawnChance( ChancePerLevel );
    }

    protected override IReadOnlyList<UpgradeStat> statsForLevel( int statLevel )
    {
        var spawner = findSpawner();
        if ( spawner is null )
        {
            return emptyStats;
        }

        var baseChance = spawner.BaseCocoonSpawnChance;
        // A base chance of zero or below gives no stats, which also keeps the division by
        // baseChance below from hitting zero.
        if ( baseChance <= 0f )
        {
            return emptyStats;
        }

        // Example: base 0.2, current 0.35 at Level 1, previewing level 2 gives 0.5, shown as a
        // factor of 2.5. The clamp keeps the projected chance between 0 and 1.
        var nextChance = Math.Clamp(
            spawner.CocoonSpawnChance + ( statLevel - Level ) * ChancePerLevel,
            0f,
            1f
        );

        return new List<UpgradeStat>
        {
            new UpgradeStat { Label = "Шанс кокона", Value = UpgradeStatFormat.factorText( nextChance / baseChance ) }
        };
    }

    public override string UpgradeName => "CocoonSpawnChance";
    public override string Title => "Заражение";
    public override string Description => "После смерти врага чаще остаётся кокон";
    public override string Emoji => "🕸️";
}
