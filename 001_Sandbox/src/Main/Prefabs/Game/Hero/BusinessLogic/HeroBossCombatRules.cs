using Sandbox.Main.Prefabs.Game.Mobs.Shared.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Interfaces.InterfacesData;

namespace Sandbox.Main.Prefabs.Game.Hero.BusinessLogic;

/// <summary>
/// Pure helpers for the hero's reaction to the boss: find it, decide whether to flee,
/// and compute flee and orbit directions.
///
/// Effective combat power = currentHealth * damagePerSecond.
/// </summary>
public static class HeroBossCombatRules
{
	/// <summary>
	/// Nearest valid boss carrying bossTag within visionRadius (XY plane).
	/// Returns false and leaves boss null when none qualifies.
	/// </summary>
	public static bool tryFindNearestBoss(
		Scene scene,
		Vector3 observerPosition,
		string bossTag,
		float visionRadius,
		out GameObject boss )
	{
		boss = null;

		if ( scene is null || string.IsNullOrWhiteSpace( bossTag ) )
		{
			return false;
		}

		var observerXY = observerPosition;
		observerXY.z = 0f;
		// Ties keep the boss found first, because a later candidate must be strictly closer. A
		// boss exactly at visionRadius is still found.
		var nearestDistance = float.MaxValue;

		foreach ( var candidate in scene.FindAllWithTag( bossTag ) )
		{
			if ( !isValidBossTarget( candidate ) )
			{
				continue;
			}

			var candidateXY = candidate.WorldPosition;
			candidateXY.z = 0f;
			float candidateDistance = (candidateXY - observerXY).Length;
			if ( candidateDistance > visionRadius || candidateDistance >= nearestDistance )
			{
				continue;
			}

			nearestDistance = candidateDistance;
			boss = candidate;
		}

		return boss is not null;
	}

	/// <summary>
	/// True when the boss can be attacked or tracked: valid, active and not dead.
	/// An inactive boss stays tagged but is not a target.
	/// </summary>
	public static bool isValidBossTarget( GameObject boss )
	{
		if ( boss is null || !boss.IsValid() )
		{
			return false;
		}

		if ( !boss.Active )
		{
			return false;
		}

		// A boss without an enabled IHealthData is treated as alive.
		if ( boss.Components.Get<IHealthData>( FindMode.EnabledInSelfAndDescendants ) is { IsDead: true } )
		{
			return false;
		}

		return true;
	}

	/// <summary>
	/// Combat power = current health * damage per second. Higher is stronger.
	/// Returns 0 for a missing or invalid fighter.
	/// </summary>
	public static float estimateCombatPower( GameObject fighter )
	{
		if ( fighter is null || !fighter.IsValid() ) return 0f;

		// Example: 100 health, AttackPower 20 and AttackInterval 0.5 give 40 damage per second and
		// a power of 4000.
		float health = resolveCurrentHealth( fighter );
		float damagePerSecond = resolveDamagePerSecond( fighter );
		return health * damagePerSecond;
	}

	/// <summary>
	/// True when the boss's power exceeds fleePowerRatio * heroPower.
	/// A powerless hero always flees; a non-positive ratio never makes the hero flee.
	/// </summary>
	public static bool shouldFleeFromBoss( float heroPower, float bossPower, float fleePowerRatio )
	{
		// The ratio is checked first, so a non-positive ratio disables fleeing even for a
		// powerless hero.
		if ( fleePowerRatio <= 0f ) return false;
		if ( heroPower <= 0f ) return true;

		// Example: hero power 4000 with ratio 1.5 flees only when the boss power exceeds 6000.
		return bossPower > heroPower * fleePowerRatio;
	}

	/// <summary>
	/// Direction away from the boss on the XY plane (the flee direction for the hero).
	/// Returns Vector3.Right when the two are at the same position.
	/// </summary>
	public static Vector3 computeFleeDirection( Vector3 heroPosition, Vector3 bossPosition )
	{
		var away = heroPosition - bossPosition;
		away.z = 0f;
		if ( away.IsNearlyZero( 0.0001f ) ) return Vector3.Right;
		return away.Normal;
	}

	/// <summary>
	/// Direction for circling the boss at desiredRange on the XY plane: a radial part pulls
	/// the hero in when too far and pushes it out when too close (clamped to [-1, 1]), and a
	/// tangential part weighted by tangentWeight moves it around the boss; orbitSign picks
	/// the side. Returns Vector3.Right when the hero stands on the boss.
	/// </summary>
	public static Vector3 computeOrbitDirection( Vector3 heroPosition, Vector3 bossPosition, float desiredRange, int orbitSign, float tangentWeight )
	{
		var toBoss = bossPosition - heroPosition;
		toBoss.z = 0f;
		float distance = toBoss.Length;
		if ( distance < 0.001f ) return Vector3.Right;

		var towardBoss = toBoss / distance;
		// A non-positive desiredRange is treated as 1 to avoid dividing by zero.
		float range = desiredRange <= 0f ? 1f : desiredRange;
		// Example: with range 200, a distance of 300 gives +0.5 (move inward) and 100 gives -0.5
		// (move outward). Distances of 400 or more saturate at +1.
		float radialWeight = Math.Clamp( (distance - range) / range, -1f, 1f );
		var radial = towardBoss * radialWeight;

		int sign = orbitSign >= 0 ? 1 : -1;
		// This is towardBoss turned 90 degrees in XY, counterclockwise for sign +1. Any negative
		// orbitSign flips it.
		var tangent = new Vector3( -towardBoss.y, towardBoss.x, 0f ) * sign;
		var combined = radial + tangent * tangentWeight;
		// The sum is zero only when the radial and weighted tangent parts cancel, for example
		// tangentWeight 0 at exactly the desired range. Then pure circling is used.
		if ( combined.IsNearlyZero( 0.0001f ) ) return tangent;

		return combined.Normal;
	}

	private static float resolveCurrentHealth( GameObject fighter )
	{
		var health = fighter.Components.Get<IHealthData>( FindMode.EnabledInSelfAndDescendants );
		// Negative health is clamped to 0, so a fighter without health data or below zero has
		// power 0.
		return health is null ? 0f : MathF.Max( health.CurrentHealth, 0f );
	}

	/// <summary>
	/// Damage per second: AttackPower divided by the attack interval (1 second without a
	/// cooldown attack). Falls back to 1 when the fighter has no attack or no positive damage.
	/// </summary>
	private static float resolveDamagePerSecond( GameObject fighter )
	{
		var attack = fighter.Components.Get<Attack>( FindMode.EnabledInSelfAndDescendants );
		if ( attack is null ) return 1f;

		float oneHit = MathF.Max( attack.AttackPower, 0f );

		var cooldown = fighter.Components.Get<CooldownAttack>( FindMode.EnabledInSelfAndDescendants );
		float attackInterval = cooldown is null || cooldown.AttackInterval <= 0f
			? 1f
			: cooldown.AttackInterval;

		float dps = oneHit / attackInterval;
		// With AttackPower 0 the damage per second falls back to 1, so health alone then decides
		// power.
		return dps <= 0f ? 1f : dps;
	}
}
