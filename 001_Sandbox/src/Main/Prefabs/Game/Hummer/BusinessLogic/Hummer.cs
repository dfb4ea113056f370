/*
 * Turns a clicked screen position, or a given world point, into an area strike that damages every
 * cocoon whose nearest point lies inside an ellipsoid around the strike point. Mouse strikes cast
 * a ray from the camera, then drop a second ray onto terrain from above the first hit. Both strike
 * paths check the pause and boss-fight state through canStrike, then share executeStrike, which
 * resets the cooldown timer, stores the last strike's position and radii with a rising sequence
 * number, and applies the hits. Upgrades rescale radius, strength and cooldown in place, so
 * repeated upgrades compound.
 */
using System;
using System.Collections.Generic;
using Sandbox.Main.Prefabs.Game.Bosses.Shared.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Bosses.Shared.BusinessLogic.Interfaces.InterfacesData;
using Sandbox.Main.Prefabs.Game.GameState.BusinessLogic.Interfaces.InterfacesData;
using Sandbox.Main.Prefabs.Game.Match.Flow.BusinessLogic.Interfaces.InterfacesData;
using Sandbox.Main.Prefabs.Game.Mobs.Cocoon.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Hummer.BusinessLogic.Interfaces;
using Sandbox.Main.Prefabs.Game.Hummer.BusinessLogic.Interfaces.InterfacesData;

namespace Sandbox.Main.Prefabs.Game.Hummer.BusinessLogic;

[Title("Hummer")]
[Category("Hummer")]
public sealed class Hummer : Component, IHummerCommands, IHummerStrikeData, IHummerHitData
{
	[Property, Title("Радиус удара")]
	public float HitRadius { get; set; }

	[Property, Title("Радиус удара по Z")]
	public float HitRadiusZ { get; set; } = 48f;

	[Property, Title("Сила удара")]
	public int HitStrength { get; set; } = 1;

	[Property, Title("Дальность луча")]
	public float RayDistance { get; set; } = 5000f;

	[Property, Title("Тег terrain")]
	public string TerrainTag { get; set; } = "terrain";

	[Property, Title("Игнорируемые теги луча")]
	public List<string> IgnoredRayTags { get; set; } = new()
	{
		"cocoon"
	};

	[Property, Title("Смещение старта луча вниз")]
	public float DownRayStartOffset { get; set; } = 256f;

	[Property, Title("Кулдаун между ударами")]
	public float StrikeCooldown { get; set; } = 0.05f;

	[Property, Title("Минимальный кулдаун")]
	public float MinStrikeCooldown { get; set; } = 0.02f;

	/// <summary>
	/// Grows by one per executed strike, so two strikes at the same position still give different
	/// values.
	/// </summary>
	private int strikeSequence;
	private Vector3 lastStrikePosition;
	private float lastStrikeRadius;
	private float lastStrikeRadiusZ;
	private TimeSince timeSinceLastStrike;
	private IGameModeData gameModeData;
	private IBossSummonData bossSummonData;

	/// <summary>
	/// Looks up the game mode data early; isBossFight repeats the lookup while it is still null.
	/// </summary>
	protected override void OnStart()
	{
		ensureGameModeData();
	}

	public void applyUpgrade( float radiusMultiplier, float strengthMultiplier, float cooldownReductionPercent )
	{
		// Radii come back as rounded whole numbers, so fractional radii are lost on the first
		// upgrade.
		HitRadius = applyRadiusMultiplier( HitRadius, radiusMultiplier );
		HitRadiusZ = applyRadiusMultiplier( HitRadiusZ, radiusMultiplier );
		HitStrength = applyStrengthMultiplier( HitStrength, strengthMultiplier );
		StrikeCooldown = applyCooldownReduction( StrikeCooldown, cooldownReductionPercent );

		Log.Info( $"[Hummer] Upgrade applied: radius {HitRadius}, radiusZ {HitRadiusZ}, strength {HitStrength}, cooldown {StrikeCooldown:0.###}" );
	}

	public bool canStrike()
	{
		// Striking is blocked during a boss fight, a gameplay pause or a cutscene pause.
		return !isBossFight() &&
			   !GameplayPause.IsActive( Scene ) &&
			   !CutscenePause.IsActive( Scene );
	}

	/// <summary>
	/// Strikes the terrain point under the mouse, once the cooldown since the last strike has
	/// passed.
	/// </summary>
	public void strike()
	{
		// The cooldown only gates this mouse path; strikeAt skips it.
		if ( !canStrike() || timeSinceLastStrike < StrikeCooldown || Scene.Camera is null )
			return;

		var ray = Scene.Camera.ScreenPixelToRay( Mouse.Position );
		if ( tryGetTerrainStrikePoint( Scene, ray, out var strikePoint ) )
			executeStrike( strikePoint );
	}

	/// <summary>
	/// Strikes the given point when striking is allowed. The cooldown is left to the caller, as the
	/// auto strike keeps its own interval.
	/// </summary>
	public void strikeAt( Vector3 strikePoint )
	{
		if ( canStrike() )
			executeStrike( strikePoint );
	}

	public int StrikeSequence => strikeSequence;

	public Vector3 LastStrikePosition => lastStrikePosition;

	public float LastStrikeRadius => lastStrikeRadius;

	public float LastStrikeRadiusZ => lastStrikeRadiusZ;

	/// <summary>
	/// Caches the first IGameModeData in the scene; a null result is looked up again on the next
	/// call.
	/// </summary>
	private void ensureGameModeData()
	{
		if ( gameModeData is not null )
			return;

		gameModeData = Scene.GetAllComponents<IGameModeData>()
			.FirstOrDefault();
	}

	private void ensureBossSummonData()
	{
		if ( bossSummonData is not null )
			return;

		bossSummonData = Scene.GetAllComponents<IBossSummonData>()
			.FirstOrDefault();
	}

	private bool isBossFight()
	{
		// Boss mode from the game mode wins; otherwise an active summoned boss also counts as a
		// boss fight.
		ensureGameModeData();
		if ( gameModeData?.IsBossMode == true )
			return true;

		ensureBossSummonData();
		return bossSummonData?.IsBossActive == true;
	}

	private void executeStrike( Vector3 strikePoint )
	{
		timeSinceLastStrike = 0;
		recordStrike( strikePoint );
		hitCocoonsAt( Scene, strikePoint );
	}

	private void recordStrike( Vector3 strikePoint )
	{
		lastStrikePosition = strikePoint;
		lastStrikeRadius = HitRadius;
		lastStrikeRadiusZ = HitRadiusZ;
		strikeSequence++;
	}

	/// <summary>
	/// Every valid cocoon in the scene is tested, and each one inside the ellipsoid takes
	/// HitStrength once per strike.
	/// </summary>
	private void hitCocoonsAt( Scene scene, Vector3 strikePoint )
	{
		var hitCount = 0;
		foreach ( var cocoon in scene.GetAllComponents<Mobs.Cocoon.BusinessLogic.Cocoon>() )
		{
			if ( cocoon is null || !cocoon.GameObject.IsValid() )
				continue;

			var checkPoint = getStrikeCheckPoint( cocoon.GameObject, strikePoint );
			if ( !isInsideStrikeRadius( checkPoint, strikePoint, HitRadius, HitRadiusZ ) )
				continue;

			cocoon.registerPlayerHit( HitStrength );
			hitCount++;
		}
	}

	private static Vector3 getStrikeCheckPoint( GameObject target, Vector3 strikePoint )
	{
		// The collider's closest point is used so large cocoons are hit when the strike lands near
		// their edge, not only near their origin.
		var collider = target.Components.Get<Collider>( FindMode.EverythingInSelf );
		if ( collider is null )
			return target.WorldPosition;

		return collider.FindClosestPoint( strikePoint );
	}

	/// <summary>
	/// A blank TerrainTag disables mouse strikes entirely.
	/// </summary>
	private bool tryGetTerrainStrikePoint( Scene scene, Ray ray, out Vector3 strikePoint )
	{
		if ( string.IsNullOrWhiteSpace( TerrainTag ) )
		{
			strikePoint = default;
			return false;
		}

		var trace = scene.Trace
			.Ray( ray, RayDistance );

		// The first ray skips ignored tags such as cocoons but does hit triggers, so any surface
		// under the cursor can anchor the downward ray.
		trace = applyIgnoredRayTags( trace )
			.HitTriggers();

		var traceResult = trace.Run();

		if ( !traceResult.Hit )
		{
			strikePoint = default;
			return false;
		}

		return tryProjectDownToTerrain( scene, traceResult.HitPosition, out strikePoint );
	}

	private bool tryProjectDownToTerrain( Scene scene, Vector3 anchor, out Vector3 strikePoint )
	{
		// Starting DownRayStartOffset above the hit point lets the downward ray find terrain under
		// a raised object, for example a hit at height 100 starts the ray at 356.
		var startPoint = anchor + Vector3.Up * DownRayStartOffset;
		var ray = new Ray( startPoint, Vector3.Down );
		var trace = scene.Trace
			.Ray( ray, RayDistance );

		trace = applyIgnoredRayTags( trace )
			.WithTag( TerrainTag );

		var traceResult = trace.Run();

		// The hit counts only when the object or one of its parents carries the terrain tag.
		if ( !traceResult.Hit || !hasTerrainTag( traceResult.GameObject, TerrainTag ) )
		{
			strikePoint = default;
			return false;
		}

		strikePoint = traceResult.HitPosition;
		return true;
	}

	private SceneTrace applyIgnoredRayTags( SceneTrace trace )
	{
		// Null, empty and all-blank tag lists leave the trace unfiltered.
		if ( IgnoredRayTags is null || IgnoredRayTags.Count == 0 )
			return trace;

		var tags = IgnoredRayTags
			.Where( tag => !string.IsNullOrWhiteSpace( tag ) )
			.ToArray();

		if ( tags.Length == 0 )
			return trace;

		return trace.WithoutTags( tags );
	}

	/// <summary>
	/// Walks up the parent chain, so terrain tagged on a root object matches hits on its child
	/// colliders.
	/// </summary>
	private static bool hasTerrainTag( GameObject hitObject, string terrainTag )
	{
		while ( hitObject is not null && hitObject.IsValid() )
		{
			if ( hitObject.Tags.Has( terrainTag ) )
				return true;

			hitObject = hitObject.Parent;
		}

		return false;
	}

	private static int applyRadiusMultiplier( float currentRadius, float multiplier )
	{
		// A radius of zero or less is treated as 1 so upgrades can grow it: radius 0 with
		// multiplier 0.5 gives round(1.5) = 2, and radius 40 with 0.25 gives 50.
		var baseRadius = currentRadius <= 0f ? 1f : currentRadius;
		return (int)MathF.Round( baseRadius * (1f + multiplier) );
	}

	private static int applyStrengthMultiplier( int currentStrength, float multiplier )
	{
		// Strength never drops below 1: strength 1 with multiplier 0.5 gives 2, and with -0.9
		// gives round(0.1) = 0, clamped to 1.
		return Math.Max( 1, (int)MathF.Round( currentStrength * (1f + multiplier) ) );
	}

	private float applyCooldownReduction( float currentCooldown, float reductionPercent )
	{
		if ( reductionPercent <= 0f )
			return currentCooldown;

		// reductionPercent is in percent: 0.05 with 20 gives 0.04, while 70 gives 0.015, which is
		// raised to MinStrikeCooldown 0.02.
		var newCooldown = currentCooldown * (1f - (reductionPercent / 100f));
		return MathF.Max( MinStrikeCooldown, newCooldown );
	}

	private static bool isInsideStrikeRadius( Vector3 position, Vector3 strikePoint, float radiusXY, float radiusZ )
	{
		// Tests the offset against an ellipsoid with equal X and Y radii: with radiusXY 100 and
		// radiusZ 48, an offset of (60, 0, 30) gives 0.36 + 0.39 = 0.75, inside. A zero radius on
		// one axis is replaced by 0.0001, so that axis then needs an almost zero offset.
		if ( radiusXY <= 0f && radiusZ <= 0f )
			return false;

		var delta = position - strikePoint;
		var nx = delta.x / MathF.Max( radiusXY, 0.0001f );
		var ny = delta.y / MathF.Max( radiusXY, 0.0001f );
		var nz = delta.z / MathF.Max( radiusZ, 0.0001f );
		return nx * nx + ny * ny + nz * nz <= 1f;
	}
}
