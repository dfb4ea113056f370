/*
 * Turns a creature's death into scattered world pickups. OnStart finds the HealthComponent and
 * turns off DestroyOnDeath, so the object survives long enough to be seen as dead. OnFixedUpdate
 * runs only on the host or offline and waits for IsAlive to go false. It then rolls the entries
 * once through LootTableRoller, spawns one pickup per stack around the body and destroys the
 * GameObject.
 */
using Sandbox;
using System;
using System.Collections.Generic;

/// <summary>
/// Spawn de <see cref="WorldPickup"/> à la mort du parent (host/offline). Même format de lignes que <see cref="ChestLootTable"/> (<see cref="ChestLootRollEntry"/> : ressource ou munition, %, min/max).
/// Force <see cref="HealthComponent.DestroyOnDeath"/> à false pour éviter la destruction immédiate avant le loot.
/// </summary>
[Title( "Creature — Loot Table (même format que coffre)" ), Icon( "inventory" )]
[Description( "Spawn de <span style=\"color: #4EC9B0;\">WorldPickup</span> à la mort du parent (host/offline). Même format de lignes que <span style=\"color: #4EC9B0;\">ChestLootTable</span> (<span style=\"color: #4EC9B0;\">ChestLootRollEntry</span> : ressource ou munition, %, min/max). Force <span style=\"color: #4EC9B0;\">HealthComponent</span>.<span style=\"color: #DCDCDC;\">DestroyOnDeath</span> à false pour éviter la destruction immédiate avant le loot." )]
public sealed class CreatureLootDropper : Component
{
	[Property]
	public HealthComponent Health { get; set; }

	[Property]
	public List<ChestLootRollEntry> Entries { get; set; } = new();

	[Property, Range( 0f, 200f ), DefaultValue( 25f ), Description( "Dispersion horizontale (XY) autour du cadavre." )]
	public float SpawnScatterRadius { get; set; } = 25f;

	/// <summary>
	/// Set before spawning, so a later fixed tick cannot spawn a second batch.
	/// </summary>
	private bool _lootSpawned;

	protected override void OnStart()
	{
		if ( Health == null || !Health.IsValid )
			Health = Components.Get<HealthComponent>();

		// Without health the component stays inert: it never drops loot and never destroys the
		// object.
		if ( Health == null || !Health.IsValid )
		{
			Log.Warning( $"[{nameof( CreatureLootDropper )}] Sans {nameof( HealthComponent )} sur {GameObject.Name}" );
			return;
		}

		Health.DestroyOnDeath = false;
	}

	protected override void OnFixedUpdate()
	{
		if ( !GameNetworkAuthority.IsOfflineOrHost )
			return;
		if ( Health == null || !Health.IsValid || _lootSpawned )
			return;
		if ( Health.IsAlive )
			return;

		_lootSpawned = true;
		SpawnLoot();
		// Runs even when the roll produced nothing, so the body is removed once dead.
		GameObject.Destroy();
	}

	private void SpawnLoot()
	{
		var sc = Scene;
		if ( sc == null )
			return;

		var stacks = LootTableRoller.RollLootStacks( Entries );
		if ( stacks.Count == 0 )
		{
			Log.Info( $"[{nameof( CreatureLootDropper )}] Aucun loot après tirage sur {GameObject.Name}" );
			return;
		}

		var center = WorldPosition;
		var stackIndex = 0;

		foreach ( var stack in stacks )
		{
			// Skipped stacks do not advance stackIndex.
			if ( stack == null )
				continue;

			// Scatter trace: with radius 25, the stack at index 2 lands 12 to 37 units from the
			// centre. Each stack adds 6 units per index on top of a uniform random 0–25, pushing
			// later stacks outward. A radius at or below 0.01 leaves only that per-index offset.
			var angle = Random.Shared.NextSingle() * MathF.PI * 2f;
			var radius = MathF.Max( 0f, SpawnScatterRadius );
			var baseDist = radius > 0.01f
				? Random.Shared.NextSingle() * radius
				: 0f;
			var bonus = stackIndex * 6f;
			var r = baseDist + bonus;
			var scatter = new Vector3( MathF.Cos( angle ) * r, MathF.Sin( angle ) * r, 0f );
			// Raised 12 units before snapping; when the ray hits, the snap replaces this height.
			var approx = center + scatter + Vector3.Up * 12f;
			var spawnPos = SnapSpawnToGround( sc, approx );

			var rot = Rotation.FromYaw( Random.Shared.NextSingle() * 360f );

			// Horizontal thrust falls within ±28 and vertical within 0–18, so pickups pop upward
			// and never downward. Burst uses smaller ranges on each axis.
			var thrust = new Vector3(
				(Random.Shared.NextSingle() * 2f - 1f) * 28f,
				(Random.Shared.NextSingle() * 2f - 1f) * 28f,
				Random.Shared.NextSingle() * 18f );

			var burst = new Vector3(
				(Random.Shared.NextSingle() * 2f - 1f) * 1.4f,
				(Random.Shared.NextSingle() * 2f - 1f) * 1.4f,
				(Random.Shared.NextSingle() * 2f - 1f) * 0.9f );

			WorldPickupSpawner.SpawnAt( sc, spawnPos, rot, stack, thrust, burst );
			stackIndex++;
		}
	}

	/// <summary>Raycast vers le bas (Z = haut) comme <see cref="TreeFallLoot"/>.</summary>
	[Description( "Raycast vers le bas (Z = haut) comme <span style=\"color: #4EC9B0;\">TreeFallLoot</span>." )]
	private static Vector3 SnapSpawnToGround( Scene sc, Vector3 approximate )
	{
		if ( sc == null )
			return approximate + Vector3.Up * 4f;

		// The ray starts 200 units above the estimate and runs 1200 units, so it covers from 200
		// above to 1000 below. The result sits 4 units above the hit, or 4 above the estimate on a
		// miss or without a scene.
		var rayStart = approximate + Vector3.Up * 200f;
		var tr = sc.Trace.Ray( new Ray( rayStart, Vector3.Down ), 1200f ).Run();
		if ( !tr.Hit )
			return approximate + Vector3.Up * 4f;

		return tr.HitPosition + Vector3.Up * 4f;
	}
}
