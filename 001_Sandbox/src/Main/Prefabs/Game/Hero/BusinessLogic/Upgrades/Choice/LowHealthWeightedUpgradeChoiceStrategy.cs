/*
 * Picks one upgrade from a board by a weighted random roll. Every upgrade weighs 1, except
 * RegenerationUpgrade, whose weight rises as the hero's health fraction drops.
 */
using Sandbox.Main.Prefabs.Game.Hero.BusinessLogic.Interfaces.InterfacesData;

namespace Sandbox.Main.Prefabs.Game.Hero.BusinessLogic.Upgrades.Choice;

public sealed class LowHealthWeightedUpgradeChoiceStrategy : IHeroUpgradeChoiceStrategy
{
	[DefaultValue( 3f )]
	public float HealLowHealthBonus { get; set; } = 3f;

	public IHeroUpgrade choose( List<IHeroUpgrade> board, IHeroHealthData? health )
	{
		if ( board.Count == 0 ) throw new ArgumentException( "Upgrade board must not be empty.", nameof( board ) );
		if ( board.Count == 1 ) return board[0];

		var totalWeight = 0f;
		foreach ( var upgrade in board ) totalWeight += getWeight( upgrade, health );

		var roll = Sandbox.Game.Random.Float( 0f, totalWeight );
		var accumulated = 0f;

		foreach ( var upgrade in board )
		{
			accumulated += getWeight( upgrade, health );
			if ( roll <= accumulated ) return upgrade;
		}

		// Reached only if float rounding leaves the roll just above the final running sum.
		return board[^1];
	}

	private float getWeight( IHeroUpgrade upgrade, IHeroHealthData? health )
	{
		if ( upgrade is not RegenerationUpgrade ) return 1f;
		var healthFraction = health?.HealthFraction ?? 1f;
		// With the default bonus of 3, at 25% health the weight is 1 + 3 × 0.75 = 3.25; at full or
		// unknown health it is 1.
		return 1f + HealLowHealthBonus * (1f - healthFraction);
	}
}
