/*
 * Upgrade that adds BaseDamageAmount plus DamageGrowthPerLevel times the current Level to the
 * hero's MeleeWeapon.AttackPower, with the addition floored at zero. The stat preview starts from
 * the weapon's live AttackPower instead of a stored base, so its result reflects every increment
 * already applied.
 */
using Sandbox.Main.Prefabs.Game.Mobs.Weapons;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;

namespace Sandbox.Main.Prefabs.Game.Hero.BusinessLogic.Upgrades;

public sealed class WeaponDamageUpgrade : HeroUpgrade
{
	[Property][Title( "Base Damage Amount" )][DefaultValue( 6f )] public float BaseDamageAmount { get; set; } = 6f;

	[Property][Title( "Damage Growth Per Level" )][DefaultValue( 6f )] public float DamageGrowthPerLevel { get; set; } = 6f;

	protected override void applyEffect()
	{
		var weapon = findOnHero<MeleeWeapon>();
		if ( weapon is null ) return;
		weapon.AttackPower += damageAmountForNextLevel();
	}

	protected override IReadOnlyList<UpgradeStat> statsForLevel( int statLevel )
	{
		var weapon = findOnHero<MeleeWeapon>();
		// Without a MeleeWeapon on the hero, there is no current damage to build on.
		if ( weapon is null ) return emptyStats;

		var totalDamage = weapon.AttackPower;

		// Adds the increment for each level from Level up to statLevel - 1. With the defaults,
		// Level 1 and statLevel 3 add 12 + 18 = 30.
		for ( var missingLevel = Level; missingLevel < statLevel; missingLevel++ )
		{
			totalDamage += BaseDamageAmount + (DamageGrowthPerLevel * missingLevel);
		}

		return new List<UpgradeStat>
		{
			new() { Label = "Урон", Value = UpgradeStatFormat.number( totalDamage ) }
		};
	}

	private float damageAmountForNextLevel()
	{
		var value = BaseDamageAmount + (DamageGrowthPerLevel * Level);
		return value < 0f ? 0f : value;
	}

	public override string UpgradeName => "WeaponDamage";
	public override string Title => "Урон оружия";
	public override string Description => "Больше урон атаки";
	public override string Emoji => "⚔️";
}
