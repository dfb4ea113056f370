/*
 * Holds a bonus and applies it when its Health reports death, but only if the last attacker or one
 * of that attacker's ancestors carries HeroTag. A random bonus is chosen at start unless setup
 * assigned one earlier.
 */
using Sandbox.Main.Prefabs.Game.Bonuses.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;

namespace Sandbox.Main.Prefabs.Game.Crate.BusinessLogic;

public sealed class Crate : Component
{
	[RequireComponent] public Health Health { get; set; }
	[Property] public string HeroTag { get; set; } = "player";

	private IBonus storedBonus;

	protected override void OnStart()
	{
		if ( storedBonus is null )
			storedBonus = BonusCatalog.createRandom( GameObject );
	}

	protected override void OnEnabled()
	{
		Health.onDied += releaseBonus;
	}

	protected override void OnDisabled()
	{
		Health.onDied -= releaseBonus;
	}

	public void setup( IBonus bonus )
	{
		storedBonus = bonus;
	}

	private void releaseBonus()
	{
		if ( !killedByHero() )
			return;

		storedBonus?.apply();
	}

	private bool killedByHero()
	{
		// Walks up the parent chain from the last attacker, so an attacking object nested under a
		// tagged hero still counts as the hero.
		for ( GameObject attacker = Health.LastAttacker; attacker is not null && attacker.IsValid();
		      attacker = attacker.Parent )
		{
			if ( attacker.Tags.Has( HeroTag ) )
				return true;
		}

		return false;
	}
}
