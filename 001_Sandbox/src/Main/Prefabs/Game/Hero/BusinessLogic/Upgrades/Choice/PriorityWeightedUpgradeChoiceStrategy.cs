/*
 * Chooses one upgrade from a board in one of two modes. With probability ExploreChance it takes
 * the lowest-level upgrade, breaking ties by priority rank; otherwise it rolls against weights. A
 * weight is NewUpgradeWeight plus level times LevelWeightBonus, scaled by a tier multiplier.
 * RegenerationUpgrade is scaled further as health falls. PointsMultiplierUpgrade is the top tier,
 * and SlashSize, AttackSpeed and MaxHealth upgrades form the middle tier.
 */
using Sandbox.Main.Prefabs.Game.Hero.BusinessLogic.Interfaces.InterfacesData;

namespace Sandbox.Main.Prefabs.Game.Hero.BusinessLogic.Upgrades.Choice;

public sealed class PriorityWeightedUpgradeChoiceStrategy : IHeroUpgradeChoiceStrategy
{
	[DefaultValue( 1f )]
	public float NewUpgradeWeight { get; set; } = 1f;

	[DefaultValue( 2.5f )]
	public float LevelWeightBonus { get; set; } = 2.5f;

	[DefaultValue( 10f )]
	public float TopPriorityMultiplier { get; set; } = 10f;

	[DefaultValue( 4f )]
	public float PriorityMultiplier { get; set; } = 4f;

	[DefaultValue( 0.15f )]
	public float ExploreChance { get; set; } = 0.15f;

	[DefaultValue( 3f )]
	public float HealLowHealthBonus { get; set; } = 3f;

	public IHeroUpgrade choose( List<IHeroUpgrade> board, IHeroHealthData? health )
	{
		if ( board.Count == 0 ) throw new ArgumentException( "Upgrade board must not be empty.", nameof( board ) );
		if ( board.Count == 1 ) return board[0];

		if ( Sandbox.Game.Random.Float( 0f, 1f ) < ExploreChance ) return chooseWeakest( board );

		return chooseWeighted( board, health );
	}

	private IHeroUpgrade chooseWeighted( List<IHeroUpgrade> board, IHeroHealthData? health )
	{
		var totalWeight = 0f;
		foreach ( var upgrade in board ) totalWeight += getWeight( upgrade, health );

		// The first upgrade whose running weight sum reaches the roll is returned, so each is
		// picked in proportion to its weight.
		var roll = Sandbox.Game.Random.Float( 0f, totalWeight );
		var accumulated = 0f;

		foreach ( var upgrade in board )
		{
			accumulated += getWeight( upgrade, health );
			if ( roll <= accumulated ) return upgrade;
		}

		return board[^1];
	}

	private IHeroUpgrade chooseWeakest( List<IHeroUpgrade> board )
	{
		IHeroUpgrade best = board[0];

		foreach ( var upgrade in board )
		{
			if ( !isBetterExploreTarget( upgrade, best ) ) continue;
			best = upgrade;
		}

		return best;
	}

	private bool isBetterExploreTarget( IHeroUpgrade candidate, IHeroUpgrade current )
	{
		// A lower level always wins, and priority rank only decides between equal levels. When
		// rank is also equal, the earlier entry stays, because the comparison is strict.
		if ( candidate.Level != current.Level ) return candidate.Level < current.Level;
		return priorityRank( candidate ) > priorityRank( current );
	}

	private float getWeight( IHeroUpgrade upgrade, IHeroHealthData? health )
	{
		// With the defaults, a level-2 SlashSizeUpgrade weighs (1 + 2 × 2.5) × 4 = 24, while a
		// level-0 PointsMultiplierUpgrade weighs 1 × 10 = 10.
		var weight = NewUpgradeWeight + upgrade.Level * LevelWeightBonus;
		weight *= priorityMultiplier( upgrade );

		if ( upgrade is RegenerationUpgrade )
		{
			var healthFraction = health?.HealthFraction ?? 1f;
			weight *= 1f + HealLowHealthBonus * (1f - healthFraction);
		}

		return weight;
	}

	private float priorityMultiplier( IHeroUpgrade upgrade )
	{
		if ( isTopPriorityUpgrade( upgrade ) ) return TopPriorityMultiplier;
		if ( isPriorityUpgrade( upgrade ) ) return PriorityMultiplier;
		return 1f;
	}

	private int priorityRank( IHeroUpgrade upgrade )
	{
		if ( isTopPriorityUpgrade( upgrade ) ) return 2;
		if ( isPriorityUpgrade( upgrade ) ) return 1;
		return 0;
	}

	private bool isTopPriorityUpgrade( IHeroUpgrade upgrade )
	{
		return upgrade is PointsMultiplierUpgrade;
	}

	private bool isPriorityUpgrade( IHeroUpgrade upgrade )
	{
		return upgrade is SlashSizeUpgrade
			or AttackSpeedUpgrade
			or MaxHealthUpgrade;
	}
}
