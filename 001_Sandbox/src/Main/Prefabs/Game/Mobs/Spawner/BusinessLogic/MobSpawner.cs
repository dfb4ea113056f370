/*
 * Spawns mob prefabs around the player on a jittered timer while capping how many are alive, and
 * holds the upgrade state that makes enemies and cocoons tougher. OnStart picks a player-tagged
 * object and unlocks the first InitialUnlockedCount valid prefabs. OnUpdate then clones a random
 * unlocked prefab at SpawnDistance from that player whenever the alive cap and the drawn delay
 * allow. Global and per-prefab multipliers are applied to each new clone in applyBuffs, and each
 * increase is also applied to mobs already alive. aliveMobs and aliveMobSource record spawned
 * clones and their source prefab and are pruned together.
 */
using System;
using System.Collections.Generic;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;

namespace Sandbox.Main.Prefabs.Game.Mobs.Spawner.BusinessLogic;

public class MobSpawner : Component
{
	[Property, DefaultValue(400f)] public float SpawnDistance { get; set; } = 400f;
	[Property, DefaultValue(3.0f)] public float SpawnInterval { get; set; } = 3.0f;
	[Property, Title( "Spawn Interval Jitter (+-M)" ), DefaultValue(0.5f)] public float SpawnIntervalJitter { get; set; } = 0.5f;
	[Property, Title( "Initial Spawn Delay" ), DefaultValue(2.0f)] public float InitialSpawnDelay { get; set; } = 2.0f;
	[Property, DefaultValue(0.1f)] public float MinSpawnInterval { get; set; } = 0.1f;
	[Property, Title( "Min Mob Attack Interval" ), DefaultValue(0.1f)] public float MinAttackInterval { get; set; } = 0.1f;
	[Property, DefaultValue(10)] public int MaxAliveMobs { get; set; } = 10;
	[Property, DefaultValue(1)] public int InitialUnlockedCount { get; set; } = 1;
	[Property] public List<GameObject> MobPrefabs { get; set; } = new();
	[Property, Title( "Base Cocoon Spawn Chance" ), DefaultValue(0.5f)] public float BaseCocoonSpawnChance { get; set; } = 0.5f;

	/// <summary>
	/// Running product of every multiplyCocoonHealth factor, exposed to other code; this class
	/// itself applies only each new factor to cocoons already in the scene.
	/// </summary>
	private float cocoonHealthMultiplier = 1f;

	private GameObject player;
	private readonly List<GameObject> aliveMobs = new();
	/// <summary>
	/// Maps each spawned clone to the prefab it came from, so per-prefab upgrades can find the live
	/// mobs of that type.
	/// </summary>
	private readonly Dictionary<GameObject, GameObject> aliveMobSource = new();
	private readonly List<GameObject> unlockedPrefabs = new();
	/// <summary>
	/// Cumulative per-prefab factors keyed by prefab; a prefab with no entry counts as 1 through
	/// perMobFactor.
	/// </summary>
	private readonly Dictionary<GameObject, float> perMobDamage = new();
	private readonly Dictionary<GameObject, float> perMobHealth = new();
	/// <summary>
	/// Factor on attack intervals, so values below 1 mean faster attacks.
	/// </summary>
	private readonly Dictionary<GameObject, float> perMobAttackInterval = new();
	private float damageMultiplier = 1f;
	private float healthMultiplier = 1f;
	private float cocoonBonusChance;
	private int cocoonClicksBonus;
	private int enemiesKilledCount;
	/// <summary>
	/// Kill counts at which a cocoon is granted without a roll; each is compared with
	/// enemiesKilledCount after it is incremented.
	/// </summary>
	private static readonly int[] guaranteedCocoonKillCounts = { 1, 3, 5, 8, 12, 20 };
	private float nextSpawnDelay;
	private TimeSince timeSinceLastSpawn;
	private TimeUntil timeUntilFirstSpawn;

	protected override void OnStart()
	{
		// Only the first object found with the tag is kept.
		foreach ( var p in Scene.FindAllWithTag( "player" ) )
		{
			player = p;
			break;
		}

		unlockInitial();
		// Setting elapsed time to the full interval lets the first spawn happen as soon as the
		// initial delay has passed.
		timeSinceLastSpawn = SpawnInterval;
		nextSpawnDelay = SpawnInterval;
		timeUntilFirstSpawn = InitialSpawnDelay;
	}

	protected override void OnUpdate()
	{
		// Nothing spawns during a pause or a cutscene, before the initial delay or without a player.
		if ( GameplayPause.IsActive( Scene ) || CutscenePause.IsActive( Scene ) || !timeUntilFirstSpawn || !player.IsValid() )
			return;

		// Up to MaxAliveMobs live at once; each spawn draws the delay until the next one.
		cleanupAliveMobs();
		// Cleanup runs before the count check, so destroyed mobs free their slots in the same
		// frame.
		if ( aliveMobs.Count >= MaxAliveMobs || timeSinceLastSpawn < nextSpawnDelay )
			return;

		spawnMob();
		timeSinceLastSpawn = 0;
		// A new delay is drawn after each spawn, so SpawnInterval changes take effect from the
		// next spawn on.
		nextSpawnDelay = randomizedSpawnDelay();
	}

	public bool unlockRandomEnemy()
	{
		var locked = lockedPrefabs();
		if ( locked.Count == 0 )
			return false;

		// The upper bound is passed as Count - 1 so the index stays inside the list.
		var prefab = locked[Sandbox.Game.Random.Int( 0, locked.Count - 1 )];
		unlockedPrefabs.Add( prefab );
		Log.Info( $"[MobSpawner] Unlocked enemy {prefab.Name} ({unlockedPrefabs.Count}/{validPrefabs().Count})" );
		return true;
	}

	public bool AllUnlocked => lockedPrefabs().Count == 0;

	public bool isUnlocked( GameObject prefab )
	{
		return prefab != null && unlockedPrefabs.Contains( prefab );
	}

	/// <summary>
	/// A 20 percent upgrade gives a factor of 1.2; two of them store 1.44. Live mobs of the type
	/// are scaled by 1.2 only, since they already carry the earlier factors.
	/// </summary>
	public void applyDamagePercentToMob( GameObject prefab, float percent )
	{
		if ( prefab == null || percent <= 0f )
			return;

		var add = 1f + percent / 100f;
		perMobDamage[prefab] = perMobFactor( perMobDamage, prefab ) * add;
		scaleAliveMobsOfTypeDamage( prefab, add );
		Log.Info( $"[MobSpawner] {prefab.Name} damage x{perMobDamage[prefab]:0.##}" );
	}

	public void applyHealthPercentToMob( GameObject prefab, float percent )
	{
		if ( prefab == null || percent <= 0f )
			return;

		var add = 1f + percent / 100f;
		perMobHealth[prefab] = perMobFactor( perMobHealth, prefab ) * add;
		scaleAliveMobsOfTypeHealth( prefab, add );
		Log.Info( $"[MobSpawner] {prefab.Name} health x{perMobHealth[prefab]:0.##}" );
	}

	public void applyAttackSpeedPercentToMob( GameObject prefab, float percent )
	{
		if ( prefab == null || percent <= 0f )
			return;

		// A 25 percent upgrade multiplies the interval by 0.75; 100 percent or more is held at
		// 0.01, and each mob is further floored at MinAttackInterval.
		var interval = MathF.Max( 0.01f, 1f - percent / 100f );
		perMobAttackInterval[prefab] = perMobFactor( perMobAttackInterval, prefab ) * interval;
		scaleAliveMobsOfTypeAttackSpeed( prefab, interval );
		Log.Info( $"[MobSpawner] {prefab.Name} attack interval x{perMobAttackInterval[prefab]:0.##}" );
	}

	/// <summary>
	/// Global multiplier for future spawns; live mobs are found by the "mob" tag in the scene, not
	/// through aliveMobs.
	/// </summary>
	public void applyDamagePercent( float percent )
	{
		if ( percent <= 0f )
			return;

		var add = 1f + percent / 100f;
		damageMultiplier *= add;
		scaleAllAliveMobsDamage( add );
		Log.Info( $"[MobSpawner] Enemy damage x{damageMultiplier:0.##}" );
	}

	public void applyHealthPercent( float percent )
	{
		if ( percent <= 0f )
			return;

		var add = 1f + percent / 100f;
		healthMultiplier *= add;
		scaleAllAliveMobsHealth( add );
		Log.Info( $"[MobSpawner] Enemy health x{healthMultiplier:0.##}" );
	}

	public void increaseSpawnRatePercent( float percent )
	{
		if ( percent <= 0f )
			return;

		// A 10 percent increase multiplies the interval by 0.9, floored at MinSpawnInterval, and
		// is used from the next delay drawn.
		SpawnInterval *= 1f - percent / 100f;
		if ( SpawnInterval < MinSpawnInterval )
			SpawnInterval = MinSpawnInterval;

		Log.Info( $"[MobSpawner] Spawn interval {SpawnInterval:0.##}s" );
	}

	public void increaseMaxAlive( int amount )
	{
		if ( amount <= 0 )
			return;

		MaxAliveMobs += amount;
		Log.Info( $"[MobSpawner] Max alive mobs {MaxAliveMobs}" );
	}

	public void increaseCocoonSpawnChance( float amount )
	{
		if ( amount <= 0f )
			return;

		cocoonBonusChance += amount;
		Log.Info( $"[MobSpawner] Cocoon spawn chance {CocoonSpawnChance:P0}" );
	}

	/// <summary>
	/// Clamped to the range 0 to 1; a base of 0.5 plus a bonus of 0.7 gives 1, so every
	/// non-guaranteed roll succeeds.
	/// </summary>
	public float CocoonSpawnChance => System.Math.Clamp( BaseCocoonSpawnChance + cocoonBonusChance, 0f, 1f );
	public float CocoonHealthMultiplier => cocoonHealthMultiplier;
	public int CocoonClicksBonus => cocoonClicksBonus;

	/// <summary>
	/// Only factors above 1 are accepted, so cocoon health can only grow here.
	/// </summary>
	public void multiplyCocoonHealth( float factor )
	{
		if ( factor <= 1f )
			return;

		cocoonHealthMultiplier *= factor;
		scaleAliveCocoonsHealth( factor );
		Log.Info( $"[MobSpawner] Cocoon health x{cocoonHealthMultiplier:0.##}" );
	}

	public void increaseCocoonClicks( int amount )
	{
		if ( amount <= 0 )
			return;

		cocoonClicksBonus += amount;
		addClicksToAliveCocoons( amount );
		Log.Info( $"[MobSpawner] Cocoon clicks required bonus +{amount} (total +{cocoonClicksBonus})" );
	}

	/// <summary>
	/// Meant to be called once per kill, because each call advances the kill counter used by the
	/// guaranteed list.
	/// </summary>
	public bool rollCocoonSpawnOnEnemyKill()
	{
		enemiesKilledCount++;

		if ( isGuaranteedCocoonKill( enemiesKilledCount ) )
			return true;

		// The roll succeeds when the random value in 0 to 1 is below CocoonSpawnChance.
		return Sandbox.Game.Random.Float( 0f, 1f ) < CocoonSpawnChance;
	}

	private static bool isGuaranteedCocoonKill( int killCount )
	{
		foreach ( var count in guaranteedCocoonKillCounts )
		{
			if ( count == killCount )
				return true;
		}

		return false;
	}

	/// <summary>
	/// Adds the clicks to every Cocoon component in the scene, not only to those tied to this
	/// spawner.
	/// </summary>
	private void addClicksToAliveCocoons( int amount )
	{
		if ( amount <= 0 )
			return;

		foreach ( var cocoon in Scene.GetAllComponents<Cocoon.BusinessLogic.Cocoon>() )
			cocoon.ClicksRequired += amount;
	}

	/// <summary>
	/// With an interval of 3 and a jitter of 0.5, the delay falls between 2.5 and 3.5; a jitter
	/// larger than the interval can push it below zero, which is clamped to 0.
	/// </summary>
	private float randomizedSpawnDelay()
	{
		var offset = SpawnIntervalJitter <= 0f
			? 0f
			: Sandbox.Game.Random.Float( -SpawnIntervalJitter, SpawnIntervalJitter );
		return MathF.Max( 0f, SpawnInterval + offset );
	}

	private void scaleAliveCocoonsHealth( float factor )
	{
		if ( factor == 1f )
			return;

		foreach ( var cocoon in Scene.GetAllComponents<Cocoon.BusinessLogic.HealthCocoon>() )
			cocoon.scaleMaxHealth( factor );
	}

	/// <summary>
	/// The order of MobPrefabs decides which prefabs start unlocked; null or invalid entries are
	/// skipped and don't use up a slot.
	/// </summary>
	private void unlockInitial()
	{
		unlockedPrefabs.Clear();

		foreach ( var prefab in validPrefabs() )
		{
			if ( unlockedPrefabs.Count >= InitialUnlockedCount )
				return;

			unlockedPrefabs.Add( prefab );
		}
	}


	private void spawnMob()
	{
		var prefab = pickRandomPrefab();
		if ( prefab == null )
			return;

		var mob = prefab.Clone();
		if ( mob == null || !mob.IsValid() )
			return;

		// The position and buffs are set before the clone is enabled and recorded as alive.
		mob.WorldPosition = getSpawnPosition();
		applyBuffs( mob, prefab );
		mob.Enabled = true;
		aliveMobs.Add( mob );
		aliveMobSource[mob] = prefab;
	}

	private GameObject pickRandomPrefab()
	{
		if ( unlockedPrefabs.Count == 0 )
			return null;

		return unlockedPrefabs[Sandbox.Game.Random.Int( 0, unlockedPrefabs.Count - 1 )];
	}

	private List<GameObject> validPrefabs()
	{
		var result = new List<GameObject>();
		foreach ( var prefab in MobPrefabs )
		{
			if ( prefab != null && prefab.IsValid() )
				result.Add( prefab );
		}

		return result;
	}

	private List<GameObject> lockedPrefabs()
	{
		var result = new List<GameObject>();
		foreach ( var prefab in validPrefabs() )
		{
			if ( !unlockedPrefabs.Contains( prefab ) )
				result.Add( prefab );
		}

		return result;
	}

	/// <summary>
	/// Damage and health combine the global and per-prefab factors; the attack interval has only a
	/// per-prefab factor.
	/// </summary>
	private void applyBuffs( GameObject mob, GameObject prefab )
	{
		scaleMobDamage( mob, damageMultiplier * perMobFactor( perMobDamage, prefab ) );
		scaleMobHealth( mob, healthMultiplier * perMobFactor( perMobHealth, prefab ) );
		scaleMobAttackSpeed( mob, perMobFactor( perMobAttackInterval, prefab ) );
	}

	private float perMobFactor( Dictionary<GameObject, float> factors, GameObject prefab )
	{
		return factors.TryGetValue( prefab, out var val ) ? val : 1f;
	}

	/// <summary>
	/// Matches live mobs by their recorded source prefab; destroyed entries not yet cleaned up fail
	/// the validity check in scaleMobDamage.
	/// </summary>
	private void scaleAliveMobsOfTypeDamage( GameObject prefab, float factor )
	{
		foreach ( var pair in aliveMobSource )
		{
			if ( pair.Value == prefab )
				scaleMobDamage( pair.Key, factor );
		}
	}

	private void scaleAliveMobsOfTypeHealth( GameObject prefab, float factor )
	{
		foreach ( var pair in aliveMobSource )
		{
			if ( pair.Value == prefab )
				scaleMobHealth( pair.Key, factor );
		}
	}

	private void scaleAliveMobsOfTypeAttackSpeed( GameObject prefab, float intervalFactor )
	{
		foreach ( var pair in aliveMobSource )
		{
			if ( pair.Value == prefab )
				scaleMobAttackSpeed( pair.Key, intervalFactor );
		}
	}

	private void scaleAllAliveMobsDamage( float factor )
	{
		foreach ( var mob in Scene.FindAllWithTag( "mob" ) )
			scaleMobDamage( mob, factor );
	}

	private void scaleAllAliveMobsHealth( float factor )
	{
		foreach ( var mob in Scene.FindAllWithTag( "mob" ) )
			scaleMobHealth( mob, factor );
	}

	/// <summary>
	/// A factor of exactly 1 is skipped as a no-op; every Attack on the mob or its descendants is
	/// scaled.
	/// </summary>
	private void scaleMobDamage( GameObject mob, float factor )
	{
		if ( mob == null || !mob.IsValid() || factor == 1f )
			return;

		foreach ( var attack in mob.Components.GetAll<Main.Prefabs.Game.Mobs.Shared.BusinessLogic.Attack>( FindMode.EverythingInSelfAndDescendants ) )
			attack.AttackPower *= factor;
	}

	private void scaleMobHealth( GameObject mob, float factor )
	{
		if ( mob == null || !mob.IsValid() || factor == 1f )
			return;

		foreach ( var health in mob.Components.GetAll<Main.Prefabs.Game.Mobs.Shared.BusinessLogic.HealthEnemy>( FindMode.EverythingInSelfAndDescendants ) )
			health.scaleMaxHealth( factor );
	}

	/// <summary>
	/// Both CooldownAttack and Mob intervals are scaled and floored at MinAttackInterval; 0.15
	/// times 0.5 gives 0.075, which becomes 0.1, so repeated upgrades stop at the floor.
	/// </summary>
	private void scaleMobAttackSpeed( GameObject mob, float intervalFactor )
	{
		if ( mob == null || !mob.IsValid() || intervalFactor == 1f )
			return;

		foreach ( var attack in mob.Components.GetAll<Main.Prefabs.Game.Mobs.Shared.BusinessLogic.CooldownAttack>( FindMode.EverythingInSelfAndDescendants ) )
		{
			attack.AttackInterval = MathF.Max( MinAttackInterval, attack.AttackInterval * intervalFactor );
		}

		foreach ( var mobAi in mob.Components.GetAll<global::Mob>( FindMode.EverythingInSelfAndDescendants ) )
		{
			mobAi.AttackInterval = MathF.Max( MinAttackInterval, mobAi.AttackInterval * intervalFactor );
		}
	}

	/// <summary>
	/// Picks a random angle and places the mob on a circle of radius SpawnDistance in the XY plane,
	/// at the player's height.
	/// </summary>
	private Vector3 getSpawnPosition()
	{
		var angle = Sandbox.Game.Random.Float( 0f, MathF.PI * 2f );
		var offset = new Vector3( MathF.Cos( angle ), MathF.Sin( angle ), 0f ) * SpawnDistance;
		var playerPos = player.WorldPosition;
		return new Vector3( playerPos.x + offset.x, playerPos.y + offset.y, playerPos.z );
	}

	/// <summary>
	/// Iterates backwards so RemoveAt does not skip the next element, and removes the dictionary
	/// entry first while the key is still at index i.
	/// </summary>
	private void cleanupAliveMobs()
	{
		for ( var i = aliveMobs.Count - 1; i >= 0; i-- )
		{
			if ( aliveMobs[i] == null || !aliveMobs[i].IsValid() )
			{
				aliveMobSource.Remove( aliveMobs[i] );
				aliveMobs.RemoveAt( i );
			}
		}
	}
}
