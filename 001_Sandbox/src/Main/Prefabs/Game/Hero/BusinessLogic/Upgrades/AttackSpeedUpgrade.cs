using System;
using Sandbox.Main.Prefabs.Game.Mobs.Weapons;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;

namespace Sandbox.Main.Prefabs.Game.Hero.BusinessLogic.Upgrades;

/// <summary>
///     Сокращает задержку перед нанесением удара (время атаки) у ближнего оружия:
///     каждый уровень умножает интервал на (1 - процент %).
/// </summary>
public sealed class AttackSpeedUpgrade : HeroUpgrade
{
	[Property]
	[DefaultValue( 10f )]
	[Title( "Base Percent" )]
	public float BasePercent { get; set; } = 10f;

	/// <summary>
	///     На сколько процентов увеличивается сокращение при каждом следующем прокачиваемом уровне.
	///     Например: 10 на 1-й уровень, 13 на 2-й, 16 на 3-й и т. д.
	/// </summary>
	[Property]
	[DefaultValue( 3f )]
	[Title( "Percent Growth Per Level" )]
	public float PercentGrowthPerLevel { get; set; } = 3f;

	[Property]
	[DefaultValue( 0.1f )]
	[Title( "Min Attack Interval" )]
	public float MinAttackInterval { get; set; } = 0.1f;

	protected override void applyEffect()
	{
		MeleeWeapon? weapon = findOnHero<MeleeWeapon>();
		if ( weapon == null )
		{
			return;
		}

		// Runs before the base class increments the level, so Level is the zero-based index of the
		// level being bought. With defaults, the first purchase uses 10% and the second 13%.
		float percent = percentForNextLevel();
		if ( percent <= 0f )
		{
			return;
		}

		// Example: an interval of 1.0 at 10% becomes 0.9. The result never goes below
		// MinAttackInterval.
		float reduced = weapon.AttackInterval * (1f - percent / 100f);
		weapon.AttackInterval = MathF.Max( MinAttackInterval, reduced );
	}

	protected override IReadOnlyList<UpgradeStat> statsForLevel( int statLevel )
	{
		MeleeWeapon? weapon = findOnHero<MeleeWeapon>();
		if ( weapon == null )
		{
			return emptyStats;
		}

		float interval = weapon.AttackInterval;
		// Replays purchases from the current level up to statLevel on a local copy, using the same
		// formula as applyEffect. A statLevel at or below Level returns the weapon's current
		// interval.
		for ( int i = Level; i < statLevel; i++ )
		{
			float percent = MathF.Max( 0f, BasePercent + PercentGrowthPerLevel * i );
			interval = MathF.Max( MinAttackInterval, interval * (1f - percent / 100f) );
		}

		return new List<UpgradeStat>
		{
			new() { Label = "Задержка удара", Value = UpgradeStatFormat.seconds( interval ) }
		};
	}

	private float percentForNextLevel()
	{
		float percent = BasePercent + PercentGrowthPerLevel * Level;
		return percent < 0f ? 0f : percent;
	}

	public override string UpgradeName => "AttackSpeed";
	public override string Title => "Скорость атаки";
	public override string Description => "Меньше задержка между ударами";
	public override string Emoji => "⚡";
}
