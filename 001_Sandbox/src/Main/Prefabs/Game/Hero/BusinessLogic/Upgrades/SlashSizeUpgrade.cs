/*
 * Upgrade that multiplies the hero's SlashAttack scale by ScaleMultiplierPerLevel on each
 * application. It previews the compounded slash size for a level.
 */
using Sandbox.Main.Prefabs.Game.Mobs.Weapons;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;

namespace Sandbox.Main.Prefabs.Game.Hero.BusinessLogic.Upgrades;

public sealed class SlashSizeUpgrade : HeroUpgrade
{
	[Property] [DefaultValue( 2f )] public float ScaleMultiplierPerLevel { get; set; } = 2f;

	protected override void applyEffect()
	{
		var attack = findOnHero<SlashAttack>();
		if ( attack is null ) return;
		attack.multiplySlashScale( ScaleMultiplierPerLevel );
	}

	protected override IReadOnlyList<UpgradeStat> statsForLevel( int statLevel )
	{
		// With the default of 2, the size doubles per level, so level 3 shows 2³ = 8.
		var factor = MathF.Pow( ScaleMultiplierPerLevel, statLevel );
		return new List<UpgradeStat>
		{
			new() { Label = "Размер удара", Value = UpgradeStatFormat.factorText( factor ) }
		};
	}

	public override string UpgradeName => "SlashSize";
	public override string Title => "Широкий замах";
	public override string Description => "Увеличивает размер удара оружия";
	public override string Emoji => "🌀";
}
