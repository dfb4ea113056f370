/*
 * Upgrade that asks the spawner returned by findSpawner to unlock one random enemy type. Its stats
 * show how many enemies have been unlocked at a level. It can be taken only while a spawner exists
 * and still has locked enemies.
 */
using System.Collections.Generic;
using Sandbox.Main.Prefabs.Game.Mobs.Spawner.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;

namespace Sandbox.Main.Prefabs.Game.GameState.BusinessLogic.Upgrades;

/// <summary>
/// Апгрейд: открывает нового врага в спавнере.
/// </summary>
public sealed class UnlockEnemyUpgrade : EnemyUpgrade
{
	protected override void applyEffect()
	{
		MobSpawner spawner = findSpawner();
		// Without a spawner, applying the upgrade does nothing.
		if ( spawner is null )
			return;

		spawner.unlockRandomEnemy();
	}

	protected override IReadOnlyList<UpgradeStat> statsForLevel( int statLevel )
	{
		// A single stat that shows the level number itself as the count of unlocked enemies.
		return new List<UpgradeStat>
		{
			new UpgradeStat
			{
				Label = "Открыто новых врагов",
				Value = UpgradeStatFormat.number( statLevel )
			}
		};
	}

	public override string UpgradeName => "UnlockEnemy";
	public override string Title => "Новый враг";
	public override string Description => "Открывает новый тип врага";
	public override string Emoji => "🆕";

	public override bool CanUpgrade
	{
		get
		{
			MobSpawner spawner = findSpawner();
			return spawner is not null && !spawner.AllUnlocked;
		}
	}
}
