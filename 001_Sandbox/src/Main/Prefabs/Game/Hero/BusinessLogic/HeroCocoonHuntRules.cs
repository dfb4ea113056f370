using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Interfaces.InterfacesData;

namespace Sandbox.Main.Prefabs.Game.Hero.BusinessLogic;

/// <summary>
/// Line-of-sight checks and direction picking for the hero's cocoon hunting behavior.
/// </summary>
public static class HeroCocoonHuntRules
{
	/// <summary>
	/// True when at least one living cocoon with the given tag is visible (within vision
	/// radius and not blocked by walls) from observerPosition.
	/// </summary>
	public static bool hasVisibleCocoon( Scene scene, Vector3 observerPosition, GameObject observer, string cocoonTag, float visionRadius )
	{
		// A blank tag never matches a cocoon. The method returns on the first visible one instead
		// of scanning the rest.
		if ( string.IsNullOrWhiteSpace( cocoonTag ) ) return false;

		foreach ( var candidate in scene.FindAllWithTag( cocoonTag ) )
		{
			if ( !isValidHuntTarget( candidate ) ) continue;
			// The crate sight test is reused as is: an XY vision radius and a wall trace that
			// ignores the observer's own colliders.
			if ( HeroCrateSeekRules.canSeeCrate( scene, observerPosition, observer, candidate, visionRadius ) )
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Picks a uniformly random living cocoon with the given tag that is visible (within
	/// vision radius and not blocked by walls) from observerPosition, so the hero chases
	/// a different visible cocoon each time instead of always the nearest one. Returns
	/// false and leaves cocoon null when no such cocoon exists.
	/// </summary>
	public static bool tryPickRandomVisibleCocoon( Scene scene, Vector3 observerPosition, GameObject observer, string cocoonTag, float visionRadius, out GameObject cocoon )
	{
		cocoon = null;
		if ( string.IsNullOrWhiteSpace( cocoonTag ) ) return false;

		var visibleCandidates = new List<GameObject>();
		foreach ( var candidate in scene.FindAllWithTag( cocoonTag ) )
		{
			if ( !isValidHuntTarget( candidate ) ) continue;
			if ( HeroCrateSeekRules.canSeeCrate( scene, observerPosition, observer, candidate, visionRadius ) )
			{
				visibleCandidates.Add( candidate );
			}
		}

		if ( visibleCandidates.Count == 0 ) return false;

		// Game.Random.Int includes both bounds, so every index from 0 to Count-1 can be drawn.
		cocoon = visibleCandidates[Sandbox.Game.Random.Int( 0, visibleCandidates.Count - 1 )];
		return true;
	}

	/// <summary>
	/// Direction from the observer toward the cocoon on the XY plane, normalized.
	/// Returns false when the observer is (nearly) at the cocoon.
	/// </summary>
	public static bool tryGetDirectionToCocoon( Vector3 observerPosition, GameObject cocoon, out Vector3 direction )
	{
		direction = Vector3.Zero;
		if ( !isValidHuntTarget( cocoon ) ) return false;

		var delta = cocoon.WorldPosition - observerPosition;
		delta.z = 0f;
		if ( delta.IsNearlyZero( 0.0001f ) ) return false;

		direction = delta.Normal;
		return true;
	}

	/// <summary>
	/// True when cocoon is non-null, valid and alive.
	/// Cocoons may carry an IHealthData component; a component that explicitly reports
	/// IsDead excludes the cocoon, otherwise the object stays huntable.
	/// </summary>
	public static bool isValidHuntTarget( GameObject cocoon )
	{
		// Unlike isValidBossTarget, an inactive cocoon still counts as a target.
		if ( cocoon is null || !cocoon.IsValid() ) return false;

		if ( cocoon.Components.Get<IHealthData>( FindMode.EnabledInSelfAndDescendants ) is { IsDead: true } )
		{
			return false;
		}

		return true;
	}
}
