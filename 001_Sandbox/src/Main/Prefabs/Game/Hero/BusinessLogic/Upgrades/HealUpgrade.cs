using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;

namespace Sandbox.Main.Prefabs.Game.Hero.BusinessLogic.Upgrades;

/// <summary>
///     При получении улучшения мгновенно лечит героя на заданную величину
///     (сколько хп восполняется — задаётся в инспекторе).
/// </summary>
public sealed class HealUpgrade : HeroUpgrade
{
	/// <summary>
	///     На сколько хп лечит это улучшение при применении.
	/// </summary>
	[Property]
	[DefaultValue( 30f )]
	public float HealAmount { get; set; } = 30f;

	/// <summary>
	/// Without HeroHealth the heal is skipped, but the level is still counted.
	/// </summary>
	protected override void applyEffect()
	{
		HeroHealth? heroHealth = findOnHero<HeroHealth>();
		if ( heroHealth == null )
		{
			return;
		}

		heroHealth.heal( HealAmount );
	}

	/// <summary>
	/// statLevel is ignored. Current and next values match, so NextLevelPreview shows one value
	/// with no arrow.
	/// </summary>
	protected override IReadOnlyList<UpgradeStat> statsForLevel( int statLevel )
	{
		// Лечение мгновенное (не зависит от уровня прокачки), поэтому значение одинаково
		// для текущего и следующего уровня.
		return new List<UpgradeStat>
		{
			new() { Label = "Лечит", Value = UpgradeStatFormat.bonus( HealAmount ) }
		};
	}

	public override string UpgradeName => "Heal";
	public override string Title => "Лечение";
	public override string Description => "Восстанавливает здоровье";
	public override string Emoji => "💚";
}
