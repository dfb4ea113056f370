using Sandbox.Main.Prefabs.Game.Bonuses.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Hero.BusinessLogic.Interfaces.InterfacesData;

namespace Sandbox.Main.Prefabs.Game.Hero.BusinessLogic;

/// <summary>
/// Tag based helpers for a hero that seeks crates: finding the nearest visible crate and
/// the direction toward it, plus the crate collection guarantee used by the attack rules.
/// </summary>
public static class HeroCrateSeekRules
{
	/// <summary>
	/// Largest heal granted by a single crate — the scene's <see cref="HeroHealthBonus"/>
	/// effective max heal amount, 200 when there is none.
	/// </summary>
	public static float resolveMaxHealAmount( Scene scene )
	{
		var bonus = scene.GetAllComponents<HeroHealthBonus>().FirstOrDefault();
		// Without a HeroHealthBonus in the scene, 200 is assumed as the largest heal.
		return bonus is null
			? 200f
			: bonus.EffectiveMaxHealAmount;
	}

	/// <summary>
	/// True when the hero is missing more health than a single crate heals at most,
	/// so the whole heal of a collected crate is used instead of overflowing the max health.
	/// </summary>
	public static bool wantsGuaranteedCollection( IHeroHealthData health, Scene scene )
	{
		if ( health is null ) return false;

		var maxHealAmount = resolveMaxHealAmount( scene );
		// Example: with max health 500 and a largest heal of 200, crates are wanted only below 300
		// health. At exactly 300 they are not.
		return health.CurrentHealth < health.MaxHealth - maxHealAmount;
	}

	/// <summary>
	/// Finds the nearest crate with the given tag that lies within the vision radius of
	/// the observer and whose sight line (from the observer's position, walls block
	/// sight) is clear. Distances are measured on the XY plane. Returns false and leaves
	/// crate null when no such crate exists.
	/// </summary>
	public static bool tryGetNearestVisibleCrate( Scene scene, Vector3 observerPosition, GameObject observer, string crateTag, float visionRadius, out GameObject crate )
	{
		crate = null;
		if ( string.IsNullOrWhiteSpace( crateTag ) ) return false;

		var observerXY = observerPosition;
		observerXY.z = 0f;
		float nearestDistance = float.MaxValue;

		foreach ( var candidate in scene.FindAllWithTag( crateTag ) )
		{
			if ( candidate is null || !candidate.IsValid() ) continue;
			// Sight is traced before distance is compared, so every tagged crate costs a trace.
			if ( !canSeeCrate( scene, observerPosition, observer, candidate, visionRadius ) ) continue;

			var candidateXY = candidate.WorldPosition;
			candidateXY.z = 0f;
			float distance = (candidateXY - observerXY).Length;
			// Ties keep the crate found first, because a later one must be strictly closer.
			if ( distance >= nearestDistance ) continue;

			nearestDistance = distance;
			crate = candidate;
		}

		return crate is not null;
	}

	/// <summary>
	/// Direction from the observer's position to the nearest visible crate (see
	/// <see cref="tryGetNearestVisibleCrate"/>) on the XY plane, normalized. Returns false
	/// when no crate is visible or the observer is (nearly) at the crate.
	/// </summary>
	public static bool tryGetDirectionToNearestVisibleCrate( Scene scene, Vector3 observerPosition, GameObject observer, string crateTag, float visionRadius, out Vector3 direction )
	{
		direction = Vector3.Zero;

		if ( !tryGetNearestVisibleCrate( scene, observerPosition, observer, crateTag, visionRadius, out var crate ) )
		{
			return false;
		}

		var delta = crate.WorldPosition - observerPosition;
		delta.z = 0f;
		if ( delta.IsNearlyZero( 0.0001f ) ) return false;

		direction = delta.Normal;
		return true;
	}

	/// <summary>
	/// True when the crate lies within the vision radius on the XY plane and a ray from the
	/// observer's position reaches it before anything else. A hit on the observer's own
	/// hierarchy does not block sight: the trace continues from that hit toward the crate
	/// for the remaining distance.
	/// </summary>
	public static bool canSeeCrate( Scene scene, Vector3 observerPosition, GameObject observer, GameObject crate, float visionRadius )
	{
		if ( crate is null || !crate.IsValid() ) return false;

		var toCrateXY = (crate.WorldPosition - observerPosition).WithZ( 0f );
		// The radius is tested on XY, but the trace below uses the full 3D distance, so height
		// difference lengthens the ray without affecting the radius.
		if ( toCrateXY.Length > visionRadius ) return false;

		var toCrate = crate.WorldPosition - observerPosition;
		float traceDistance = toCrate.Length;
		// A crate exactly at the observer's position is reported as not visible.
		if ( traceDistance <= 0f ) return false;

		var tr = scene.Trace
			.Ray( new Ray( observerPosition, toCrate.Normal ), traceDistance )
			.Run();

		if ( !tr.Hit ) return true;

		// reached the crate itself before any blocking object
		if ( isPartOfHierarchy( tr.GameObject, crate ) ) return true;

		// The observer's own colliders do not block sight: continue along the same ray.
		if ( isPartOfHierarchy( tr.GameObject, observer ) )
		{
			// Only one self hit is skipped. If the second trace hits the observer again, it is not
			// the crate and sight is blocked.
			float remainingDistance = traceDistance - tr.Distance;
			// Almost nothing left between the hit and the crate.
			if ( remainingDistance <= 1f )
			{
				return isPartOfHierarchy( crate, crate );
			}

			var beyondOccluderTrace = scene.Trace
				.Ray( new Ray( tr.HitPosition, toCrate.Normal ), remainingDistance )
				.Run();

			// Nothing else on the way to the crate.
			if ( !beyondOccluderTrace.Hit ) return true;

			return isPartOfHierarchy( beyondOccluderTrace.GameObject, crate );
		}

		return false;
	}

	private static bool isPartOfHierarchy( GameObject hit, GameObject root )
	{
		// Walks up from the hit through its parents until the root is met or the chain ends.
		for ( var current = hit; current is not null && current.IsValid(); current = current.Parent )
		{
			if ( current == root ) return true;
		}

		return false;
	}
}
