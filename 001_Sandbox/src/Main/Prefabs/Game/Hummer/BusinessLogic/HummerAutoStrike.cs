/*
 * Drives timed automatic strikes while an auto-hammer upgrade is active. Each frame it reads the
 * first upgrade in the scene and turns its level into an interval. Once that interval has passed,
 * it finds the first object tagged as the player and the nearest cocoon within the search radius,
 * measured in the XY plane only. The strike goes through Hummer.strikeAt at the cocoon's position,
 * so the terrain ray and the Hummer's own cooldown are skipped, but the pause and boss-fight
 * checks still apply.
 */
using System;
using Sandbox.Main.Prefabs.Game.GameState.BusinessLogic.Interfaces.InterfacesData;
using Sandbox.Main.Prefabs.Game.Mobs.Cocoon.BusinessLogic;

namespace Sandbox.Main.Prefabs.Game.Hummer.BusinessLogic;

[Title("Hummer Auto Strike")]
[Category("Hummer")]
public sealed class HummerAutoStrike : Component, Sandbox.Internal.IUpdateSubscriber
{
	[Property, Title( "Тег игрока" )]
	public string PlayerTag { get; set; } = "player";

	[RequireComponent]
	public Hummer Hummer { get; set; }

	private TimeSince timeSinceLastAutoStrike;

	protected override void OnUpdate()
	{
		var upgrade = findAutoHammerUpgrade();
		if ( upgrade is null || !upgrade.IsActive || timeSinceLastAutoStrike < strikeIntervalForLevel( upgrade ) )
			return;

		if ( findPlayerPosition() is not Vector3 playerPosition )
			return;

		// Without a cocoon in reach the interval stays elapsed, so the next one in reach is struck
		// at once.
		var cocoon = findNearestCocoonInRadius( playerPosition, upgrade.SearchRadius );
		if ( cocoon is null )
			return;

		// The timer resets even when strikeAt refuses the strike, so a paused strike waits a full
		// interval.
		timeSinceLastAutoStrike = 0;
		Hummer?.strikeAt( cocoon.WorldPosition );
	}

	private IAutoHammerStrikeData findAutoHammerUpgrade()
	{
		return Scene.GetAllComponents<IAutoHammerStrikeData>()
			.FirstOrDefault();
	}

	private Vector3? findPlayerPosition()
	{
		// Returns the first valid object carrying PlayerTag; any later tagged objects are ignored.
		foreach ( var obj in Scene.GetAllObjects( true ) )
		{
			if ( obj is null || !obj.IsValid() )
				continue;

			if ( obj.Tags.Has( PlayerTag ) )
				return obj.WorldPosition;
		}

		return null;
	}

	private Mobs.Cocoon.BusinessLogic.Cocoon findNearestCocoonInRadius( Vector3 playerPosition, float radius )
	{
		if ( Scene == null || radius <= 0f )
			return null;

		var radiusSq = radius * radius;
		Mobs.Cocoon.BusinessLogic.Cocoon nearest = null;
		var nearestSq = float.MaxValue;

		foreach ( var cocoon in Scene.GetAllComponents<Mobs.Cocoon.BusinessLogic.Cocoon>() )
		{
			if ( cocoon == null || !cocoon.GameObject.IsValid() )
				continue;

			var delta = cocoon.GameObject.WorldPosition - playerPosition;
			delta.z = 0f; // Radius check projects to XY plane
			var candidateSq = delta.LengthSquared;
			// A later cocoon must be strictly closer to replace the current pick, so ties keep the
			// first one found.
			if ( candidateSq > radiusSq || candidateSq >= nearestSq )
				continue;

			nearestSq = candidateSq;
			nearest = cocoon;
		}

		return nearest;
	}

	private static float strikeIntervalForLevel( IAutoHammerStrikeData upgrade )
	{
		// Level 0 or less, or a non-positive base interval, gives float.MaxValue, so the timer
		// never reaches it and no strike happens.
		if ( upgrade.Level <= 0 || upgrade.BaseStrikeInterval <= 0f )
			return float.MaxValue;

		var multiplier = upgrade.FrequencyMultiplierPerLevel;
		if ( multiplier <= 0f )
			multiplier = 1f;

		// The interval shrinks geometrically from level 2 on: base 1 s with multiplier 2 at level
		// 3 gives 1 / 2² = 0.25 s. A multiplier of zero or less is treated as 1, keeping the base
		// interval at every level.
		var exponent = Math.Max( 0, upgrade.Level - 1 );
		var intervalScale = MathF.Pow( multiplier, exponent );
		return upgrade.BaseStrikeInterval / intervalScale;
	}
}
