/*
 * Upgrade that passes MultiplierPerLevel to HeroHealth.multiplyRegenerationRate on each
 * application. It does nothing if the hero has no HeroHealth, and it previews a compounded
 * regeneration factor.
 */
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;

namespace Sandbox.Main.Prefabs.Game.Hero.BusinessLogic.Upgrades;

public sealed class RegenerationUpgrade : HeroUpgrade
{
	[Property] [DefaultValue( 0.25f )] public float MultiplierPerLevel { get; set; } = 0.25f;

	protected override void applyEffect()
	{
		var health = findOnHero<HeroHealth>();
		if ( health is null ) return;
		health.multiplyRegenerationRate( MultiplierPerLevel );
	}

	protected override IReadOnlyList<UpgradeStat> statsForLevel( int statLevel )
	{
		// The preview counts each level as a step of ×(1 + MultiplierPerLevel): at level 2 with
		// 0.25 it shows 1.25² ≈ 1.56.
		var factor = MathF.Pow( 1f + MultiplierPerLevel, statLevel );
		return new List<UpgradeStat>
		{
			new() { Label = "Регенерация", Value = UpgradeStatFormat.factorText( factor ) }
		};
	}

	public override string UpgradeName => "Regeneration";
	public override string Title => "Регенерация";
	public override string Description => "Ускоряет восстановление здоровья";
	public override string Emoji => "💉";
}
