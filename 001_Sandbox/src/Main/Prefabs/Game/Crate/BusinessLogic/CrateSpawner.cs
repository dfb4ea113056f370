/*
 * Clones the crate prefab near the first valid tagged hero, either on a timer at a random point in
 * a ring around it or on demand at a set distance ahead of it. Both paths pick a planar x/y point
 * and find the ground height with a downward ray against tagged terrain. The clone is then placed
 * so the bottom of its box collider sits at that height plus SpawnHeightOffset. Crates from both
 * paths are tracked in one list, which is pruned of destroyed objects before each timed check, so
 * the timer keeps at most MaxAliveCrates alive. increaseSpawnRatePercent shortens the base
 * interval down to MinSpawnInterval.
 */
using System;
using System.Collections.Generic;
using Sandbox.Main.Prefabs.Game.Crate.BusinessLogic.Interfaces.Commands;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;

namespace Sandbox.Main.Prefabs.Game.Crate.BusinessLogic;

/// <summary>
/// Спавнит ящики по циклу вокруг героя (по нажатию и по таймеру).
/// </summary>
[Title( "Crate Spawner" )]
[Category( "Crate" )]
public sealed class CrateSpawner : Component, ICrateSpawnCommands
{
	[Property]
	public GameObject CratePrefab { get; set; }

	[Property]
	public string HeroTag { get; set; } = "player";

	[Property]
	public string TerrainTag { get; set; } = "terrain";

	[Property]
	public float TerrainRayStartHeight { get; set; } = 8192f;

	[Property, Title( "Auto Spawn Enabled" )]
	public bool AutoSpawnEnabled { get; set; } = true;

	[Property, Title( "Spawn Interval" )]
	public float SpawnInterval { get; set; } = 10f;

	[Property, Title( "Spawn Interval Jitter (+-M)" )]
	public float SpawnIntervalJitter { get; set; } = 2f;

	[Property, Title( "Initial Spawn Delay" )]
	public float InitialSpawnDelay { get; set; } = 5f;

	[Property]
	public float MinSpawnInterval { get; set; } = 1f;

	[Property]
	public float SpawnHeightOffset { get; set; }

	[Property, Title( "Max Alive Crates" )]
	public int MaxAliveCrates { get; set; } = 3;

	[Property, Title( "Field Min Spawn Distance" )]
	public float MinSpawnDistance { get; set; } = 200f;

	[Property, Title( "Field Max Spawn Distance" )]
	public float MaxSpawnDistance { get; set; } = 600f;

	/// <summary>
	/// Filled by both spawn paths, so crates spawned on demand also count toward MaxAliveCrates.
	/// </summary>
	private readonly List<GameObject> aliveCrates = new();

	/// <summary>
	/// Delay the timer must reach before the next timed spawn; it is re-rolled with jitter after
	/// each successful spawn.
	/// </summary>
	private float nextSpawnDelay;
	private TimeSince timeSinceLastSpawn;
	private TimeUntil timeUntilFirstSpawn;

	protected override void OnStart()
	{
		// Starting the elapsed time at one full interval lets the first timed spawn happen as soon
		// as the initial delay ends, not a further interval later.
		timeSinceLastSpawn = SpawnInterval;
		nextSpawnDelay = SpawnInterval;
		timeUntilFirstSpawn = InitialSpawnDelay;
	}

	protected override void OnUpdate()
	{
		// Nothing spawns by timer when it is off, during a pause or a cutscene, or before the
		// initial delay.
		if ( !AutoSpawnEnabled || GameplayPause.IsActive( Scene ) || CutscenePause.IsActive( Scene ) || !timeUntilFirstSpawn )
			return;

		// Up to MaxAliveCrates live at once. A spawn that fails (no hero or prefab) is retried on
		// the next update.
		cleanupAliveCrates();
		// Short-circuit order means a spawn is attempted only after the count and delay checks
		// pass, and the timer resets only when it succeeds.
		if ( aliveCrates.Count >= MaxAliveCrates || timeSinceLastSpawn < nextSpawnDelay || !spawnOnField() )
			return;

		timeSinceLastSpawn = 0;
		nextSpawnDelay = randomizedSpawnDelay();
	}

	public bool spawnFromPlayer( float distance )
	{
		// A zero or negative distance is rejected, so this path never spawns on or behind the
		// hero.
		if ( distance <= 0f )
			return false;

		GameObject hero = findHero();
		if ( hero is null )
			return false;

		Vector3 planarPosition = getSpawnPlanarPosition( hero, distance );
		return trySpawnAt( planarPosition, hero );
	}

	public void increaseSpawnRatePercent( float percent )
	{
		if ( percent <= 0f )
			return;

		// Each call removes that share of the current interval, e.g. 10s at 20% gives 8s, then
		// 6.4s. At 100% or more the result is zero or negative and is raised to the floor below.
		SpawnInterval *= 1f - (percent / 100f);
		if ( SpawnInterval < MinSpawnInterval )
			SpawnInterval = MinSpawnInterval;

		Log.Info( $"[CrateSpawner] Spawn interval {SpawnInterval:0.##}s" );
	}

	private bool spawnOnField()
	{
		GameObject hero = findHero();
		if ( hero is null )
			return false;

		Vector3 planarPosition = getFieldPlanarPosition( hero );
		return trySpawnAt( planarPosition, hero );
	}

	private bool trySpawnAt( Vector3 planarPosition, GameObject hero )
	{
		if ( CratePrefab is null || !CratePrefab.IsValid() )
			return false;

		float terrainZ = getTerrainSurfaceZ( planarPosition, hero );
		// The clone starts disabled so its position is set before it is enabled.
		GameObject cloned = CratePrefab.Clone( new CloneConfig { StartEnabled = false } );
		if ( cloned is null || !cloned.IsValid() )
			return false;

		cloned.WorldPosition = getCratePosition( planarPosition, terrainZ );
		cloned.Enabled = true;
		aliveCrates.Add( cloned );
		return true;
	}

	private float randomizedSpawnDelay()
	{
		// Example: interval 10 and jitter 2 give a delay between 8 and 12; the result is clamped
		// to zero if the jitter exceeds the interval.
		float jitter = SpawnIntervalJitter <= 0f
			? 0f
			: Sandbox.Game.Random.Float( -SpawnIntervalJitter, SpawnIntervalJitter );

		return MathF.Max( 0f, SpawnInterval + jitter );
	}

	private void cleanupAliveCrates()
	{
		// Runs backwards so RemoveAt does not shift entries not yet visited.
		for ( int i = aliveCrates.Count - 1; i >= 0; i-- )
		{
			if ( aliveCrates[i] is null || !aliveCrates[i].IsValid() )
				aliveCrates.RemoveAt( i );
		}
	}

	private GameObject findHero()
	{
		foreach ( GameObject candidate in Scene.FindAllWithTag( HeroTag ) )
		{
			if ( candidate is not null && candidate.IsValid() )
				return candidate;
		}

		return null;
	}

	private static Vector3 getSpawnPlanarPosition( GameObject hero, float distance )
	{
		Vector3 forward = getPlanarForward( hero );
		Vector3 heroPosition = hero.WorldPosition;
		// Height is left at zero here and filled in later from the terrain trace.
		return new Vector3(
			heroPosition.x + (forward.x * distance),
			heroPosition.y + (forward.y * distance),
			0f );
	}

	private Vector3 getFieldPlanarPosition( GameObject hero )
	{
		float angle = Sandbox.Game.Random.Float( 0f, MathF.PI * 2f );
		// Negative bounds become zero and a max below the min is raised to it, so the range is
		// never inverted; min 200 with max 100 spawns exactly 200 away.
		float minDistance = MathF.Max( 0f, MinSpawnDistance );
		float maxDistance = MathF.Max( minDistance, MaxSpawnDistance );
		float distance = Sandbox.Game.Random.Float( minDistance, maxDistance );

		Vector3 heroPosition = hero.WorldPosition;
		return new Vector3(
			heroPosition.x + MathF.Cos( angle ) * distance,
			heroPosition.y + MathF.Sin( angle ) * distance,
			0f );
	}

	private static Vector3 getPlanarForward( GameObject hero )
	{
		Vector3 forward = hero.WorldRotation.Forward;
		// Flattening leaves nearly nothing when the hero faces straight up or down. The
		// rigidbody's horizontal velocity is then used instead, and Vector3.Right as a last
		// resort.
		forward.z = 0f;

		if ( forward.IsNearlyZero( 0.0001f ) )
		{
			Rigidbody rigidbody = hero.Components.Get<Rigidbody>();
			if ( rigidbody is not null )
			{
				forward = rigidbody.Velocity;
				forward.z = 0f;
			}
		}

		if ( forward.IsNearlyZero( 0.0001f ) )
			forward = Vector3.Right;

		return forward.Normal;
	}

	private Vector3 getCratePosition( Vector3 planarPosition, float terrainZ )
	{
		// Example: terrain at 100, offset 0, collider centre z 0 and height 32 at scale 1 give a
		// bottom offset of -16, so the pivot goes to 116.
		float desiredBottomZ = terrainZ + SpawnHeightOffset;
		float crateBottomOffset = getColliderBottomOffset( CratePrefab );
		float cratePivotZ = desiredBottomZ - crateBottomOffset;
		return new Vector3( planarPosition.x, planarPosition.y, cratePivotZ );
	}

	private float getTerrainSurfaceZ( Vector3 planarPosition, GameObject hero )
	{
		if ( tryGetTerrainHeight( planarPosition, out float terrainZ ) )
			return terrainZ;

		// Without a terrain hit, the bottom of the hero's collider is used as the ground height.
		return getColliderBottomWorldZ( hero );
	}

	private bool tryGetTerrainHeight( Vector3 planarPosition, out float terrainZ )
	{
		terrainZ = 0f;

		if ( string.IsNullOrWhiteSpace( TerrainTag ) )
			return false;

		float heroZ = getTerrainRayStartHeight();
		Vector3 rayStart = new Vector3( planarPosition.x, planarPosition.y, heroZ );
		Ray ray = new Ray( rayStart, Vector3.Down );
		// Adding the start height means the ray always ends at z = -TerrainRayStartHeight,
		// wherever it begins.
		float rayLength = heroZ + TerrainRayStartHeight;

		SceneTraceResult forwardHit = Scene.Trace
			.Ray( ray, rayLength )
			.WithTag( TerrainTag )
			.Run();

		if ( forwardHit.Hit && hasTerrainTag( forwardHit.GameObject, TerrainTag ) )
		{
			terrainZ = forwardHit.HitPosition.z;
			return true;
		}

		// The second trace has no tag filter and accepts the first hit only if the hit object or
		// one of its ancestors has the terrain tag. This lets a hit on a child of tagged terrain
		// count.
		SceneTraceResult backwardHit = Scene.Trace
			.Ray( ray, rayLength )
			.Run();

		if ( !backwardHit.Hit || !hasTerrainTag( backwardHit.GameObject, TerrainTag ) )
			return false;

		terrainZ = backwardHit.HitPosition.z;
		return true;
	}

	private float getTerrainRayStartHeight()
	{
		GameObject hero = findHero();
		if ( hero is not null && hero.IsValid() )
			return MathF.Max( hero.WorldPosition.z + 512f, TerrainRayStartHeight * 0.5f );

		return TerrainRayStartHeight;
	}

	private static bool hasTerrainTag( GameObject hitObject, string terrainTag )
	{
		for ( GameObject current = hitObject; current is not null && current.IsValid(); current = current.Parent )
		{
			if ( current.Tags.Has( terrainTag ) )
				return true;
		}

		return false;
	}

	private static float getColliderBottomOffset( GameObject gameObject )
	{
		if ( gameObject is null || !gameObject.IsValid() )
			return 0f;

		BoxCollider boxCollider = gameObject.Components.Get<BoxCollider>( FindMode.EverythingInSelfAndDescendants );
		if ( boxCollider is null )
			return 0f;

		// Scale is treated as the box size, so half its z below Center is the local bottom. This
		// is scaled by the object's world z scale, and rotation is ignored.
		float localBottomZ = boxCollider.Center.z - (boxCollider.Scale.z * 0.5f);
		return localBottomZ * gameObject.WorldScale.z;
	}

	private static float getColliderBottomWorldZ( GameObject gameObject )
	{
		if ( gameObject is null || !gameObject.IsValid() )
			return 0f;

		return gameObject.WorldPosition.z + getColliderBottomOffset( gameObject );
	}
}
