/*
 * Upgrade that adds MultiplierPerLevel to the hero's HeroPoints multiplier on each application. It
 * skips the step when the hero lacks that component and previews the resulting total.
 */
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;

namespace Sandbox.Main.Prefabs.Game.Hero.BusinessLogic.Upgrades;

public sealed class PointsMultiplierUpgrade : HeroUpgrade
{
	[Property] [DefaultValue( 0.25f )] public float MultiplierPerLevel { get; set; } = 0.25f;

	protected override void applyEffect()
	{
		var points = findOnHero<HeroPoints>();
		if ( points is null ) return;
		points.increaseMultiplier( MultiplierPerLevel );
	}

	protected override IReadOnlyList<UpgradeStat> statsForLevel( int statLevel )
	{
		// The growth is linear, not compounding: at level 3 with the default 0.25, the preview
		// shows 1 + 0.75 = 1.75.
		var total = 1f + statLevel * MultiplierPerLevel;
		return new List<UpgradeStat>
		{
			new() { Label = "Очки за врагов", Value = UpgradeStatFormat.factorText( total ) }
		};
	}

	public override string UpgradeName => "PointsMultiplier";
	public override string Title => "Множитель очков";
	public override string Description => "Больше очков за убитых врагов";
	public override string Emoji => "⭐";
}
