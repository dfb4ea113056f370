/*
 * Tracks a boss-summon charge derived from the scene's enemy points, and spawns a boss prefab near
 * the hero once that charge is full. Charge is recomputed from the points total minus a baseline
 * on every update and on each points event. It is frozen while a boss is alive and restarts from
 * zero when the boss is summoned or dies. A summoned boss gets a countdown that kills it on
 * expiry, and its death switches the game mode from Boss back to Attack. Stacked upgrades are kept
 * as multipliers: they are applied in full to each new boss and as single steps to a living one.
 */
using System;
using System.Linq;
using Sandbox.Main.Prefabs.Game.Bosses.Bush.BusinessLogic;
using Sandbox.Main.Prefabs.Game.GameState.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Match.Flow.BusinessLogic.Interfaces;
using Sandbox.Main.Prefabs.Game.Match.Flow.BusinessLogic.Interfaces.InterfacesData;
using Sandbox.Main.Prefabs.Game.Mobs.Shared.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Mobs.Weapons;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Events;
using Sandbox.World;

namespace Sandbox.Main.Prefabs.Game.Bosses.Shared.BusinessLogic;

public sealed class BossSummoner:Component, Interfaces.InterfacesData.IBossSummonData, Interfaces.IBossSummonInput
{
    [Property] public GameObject BossPrefab { get; set; }
    /// <summary>
    /// Points needed for a full charge; with 0 or less the summoner can never be full.
    /// </summary>
    [Property] public int Capacity { get; set; } = 300;
    [Property] public float BossTimeLimit { get; set; } = 60.0f;
    [Property] public float SpawnDistance { get; set; } = 400.0f;
    [Property] public string TerrainTag { get; set; } = "terrain";
    [Property] public float TerrainRayStartHeight { get; set; } = 8192.0f;
    [Property] public float SpawnHeightOffset { get; set; } = 2.0f;
    [Property] public string HeroTag { get; set; } = "player";
    /// <summary>
    /// Floor for any cooldown interval shortened by upgrades, so stacked attack-speed upgrades
    /// cannot drive it to zero.
    /// </summary>
    [Property, Title("Min Attack Interval")] public float MinAttackInterval { get; set; } = 0.10f;

    private EnemyPoints source;
    private Health bossHealth;
    private GameObject activeBoss;

    private int charge;
    /// <summary>
    /// Points total at the last summon or boss death; charge counts only points earned after it.
    /// </summary>
    private int chargeBaseline;
    private float bossTimeRemaining;
    private bool bossActive;

    /// <summary>
    /// Accumulated products of every upgrade factor so far, applied whole to each newly spawned
    /// boss.
    /// </summary>
    private float healthMultiplier = 1.0f;
    private float damageMultiplier = 1.0f;
    private float speedMultiplier = 1.0f;
    private float slashScaleMultiplierAccumulated = 1.0f;
    private float dashDistanceMultiplier = 1.0f;
    private float attackIntervalMultiplier = 1.0f;

    private IGameModeCommands gameModeCommands;

    protected override void OnStart()
    {
        // The source is looked up again each update until one exists, so a points component
        // created later is still picked up.
        ensureSource();
        syncChargeFromSource();
    }

    protected override void OnUpdate()
    {
        ensureSource();
        syncChargeFromSource();
        updateBossTimer();
    }

    protected override void OnDestroy()
    {
        unsubscribeSource();
        unsubscribeBoss();
    }

    public void addCharge( int gained )
    {
        // While a boss is alive the charge stays at zero until the boss dies.
        if(gained <= 0 || bossActive) return;
        syncChargeFromSource();
        charge = Math.Clamp(charge + gained, 0, Capacity);
    }

    public void summon()
    {
        if(!CanSummon) return;
        // Summoning is refused during a cutscene even if charge is full, leaving the charge
        // intact.
        if(CutscenePause.IsActive(Scene)) return;

        var spawned = spawnBoss();
        if(spawned == null) return;

        activeBoss = spawned;
        bossActive = true;
        // A limit of zero or less still yields a tiny positive remaining time; updateBossTimer
        // handles that case by expiring the boss at once.
        bossTimeRemaining = MathF.Max(BossTimeLimit, 0.01f);
        // Moving the baseline to the current total makes the next charge start from zero, so
        // points earned during the fight never count toward the next summon.
        chargeBaseline = source?.TotalPointsEarned ?? chargeBaseline;
        charge = 0;

        // Death is watched only if the boss has a Health component; without one the boss state
        // never ends through onBossDied.
        subscribeBoss(spawned);
        setGameMode(GameModeType.Boss);
    }

    public void applyBossUpgrade( float healthPercent, float damagePercent, float speedPercent,
        float slashScaleMultiplier, float dashDistancePercent, float timeLimitSeconds,
        float attackSpeedPercent )
    {
        // Percentages become multiplicative factors, e.g. healthPercent 25 gives 1.25, and two
        // such upgrades accumulate to 1.5625.
        float healthFactor = 1.0f + healthPercent / 100.0f;
        float damageFactor = 1.0f + damagePercent / 100.0f;
        float speedFactor  = 1.0f + speedPercent  / 100.0f;

        float dashFactor    = 1.0f + dashDistancePercent / 100.0f;

        // Attack speed shortens the cooldown interval: 20 gives 0.8, while 150 would give -0.5 and
        // is raised to 0.01; zero or negative percentages leave the interval unchanged.
        float intervalFactor = attackSpeedPercent > 0.0f
            ? MathF.Max(0.01f, 1.0f - attackSpeedPercent / 100.0f)
            : 1.0f;

        healthMultiplier           *= healthFactor;
        damageMultiplier           *= damageFactor;
        speedMultiplier            *= speedFactor;
        // The slash value is already a multiplier, not a percentage, and is multiplied in as
        // given.
        slashScaleMultiplierAccumulated *= slashScaleMultiplier;
        dashDistanceMultiplier           *= dashFactor;
        attackIntervalMultiplier         *= intervalFactor;

        if(timeLimitSeconds > 0.0f)
        {
            // Extra time lengthens the limit for future bosses and, if a boss is alive, its
            // remaining time, which keeps ChargeFraction proportional.
            BossTimeLimit += timeLimitSeconds;
            if(bossActive) bossTimeRemaining += timeLimitSeconds;
        }

        // A live boss already carries the earlier multipliers, so only this upgrade's factors are
        // applied to it, to avoid compounding them twice.
        if(bossActive && activeBoss != null && activeBoss.IsValid())
            applyBuffsIncremental(activeBoss, healthFactor, damageFactor, speedFactor,
                slashScaleMultiplier, dashFactor, intervalFactor);

        Log.Info($"[BossSummoner] Boss upgrade applied - HP x{healthMultiplier:0.##}, dmg x{damageMultiplier:0.##}, " +
                 $"speed x{speedMultiplier:0.##}, slash x{slashScaleMultiplierAccumulated:0.##}, " +
                 $"dash x{dashDistanceMultiplier:0.##}, atkInterval x{attackIntervalMultiplier:0.##}, time {BossTimeLimit:0.#}s");
    }

    private void ensureSource()
    {
        if(source != null) return;

        // Takes the first EnemyPoints found and subscribes once; later candidates are ignored.
        foreach(var candidate in Scene.GetAllComponents<EnemyPoints>())
        {
            source = candidate;
            source.onPointsAdded += onEnemyPointsAdded;
            return;
        }
    }

    private void unsubscribeSource()
    {
        if(source == null) return;
        source.onPointsAdded -= onEnemyPointsAdded;
        source = null;
    }

    private void onEnemyPointsAdded( int gained )
    {
        syncChargeFromSource();
    }

    private void syncChargeFromSource()
    {
        if(bossActive || source == null) return;

        // Example: total 520, baseline 400, Capacity 300 gives charge 120; a total below the
        // baseline clamps to 0.
        int derived = source.TotalPointsEarned - chargeBaseline;
        charge = Math.Clamp(derived, 0, Capacity);
    }

    private void updateBossTimer()
    {
        if(!bossActive) return;

        // A non-positive limit ends the boss on the next update, even while the game is paused.
        if(BossTimeLimit <= 0.0f)
        {
            expireBoss();
            return;
        }

        if(GameplayPause.IsActive(Scene)) return;
        if(CutscenePause.IsActive(Scene)) return;

        // Time runs down only while neither the gameplay pause nor the cutscene pause is active.
        bossTimeRemaining -= Time.Delta;
        if(bossTimeRemaining > 0.0f) return;

        bossTimeRemaining = 0.0f;
        expireBoss();
    }

    private void expireBoss()
    {
        if(bossHealth == null || bossHealth.IsDead) return;
        // Expiry deals damage equal to the boss's maximum health; the resulting death event runs
        // onBossDied, which ends the boss state.
        bossHealth.damage(bossHealth.MaxHealth);
    }

    private GameObject spawnBoss()
    {
        if(BossPrefab == null || !BossPrefab.IsValid()) return null;

        var planarPosition = getPlanarSpawnPosition();
        var terrainZ = getTerrainSurfaceZ(planarPosition);
        // The clone starts disabled so that its position and buff values are set before its
        // components are enabled.
        var spawned = BossPrefab.Clone(new CloneConfig
        {
            StartEnabled = false
        });
        spawned.WorldPosition = getBossPositionAboveTerrain(planarPosition, terrainZ);
        applyBuffs(spawned);
        spawned.Enabled = true;
        return spawned;
    }

    private void applyBuffs( GameObject boss )
    {
        if(healthMultiplier != 1.0f)
        {
            var health = boss.Components.Get<Health>(FindMode.EverythingInSelfAndDescendants);
            health?.scaleMaxHealth(healthMultiplier);
        }

        if(damageMultiplier != 1.0f)
        {
            foreach(var attack in boss.Components.GetAll<Attack>(FindMode.EverythingInSelfAndDescendants))
                attack.AttackPower *= damageMultiplier;
        }

        if(slashScaleMultiplierAccumulated != 1.0f)
        {
            foreach(var slash in boss.Components.GetAll<SlashAttack>(FindMode.EverythingInSelfAndDescendants))
                slash.multiplySlashScale(slashScaleMultiplierAccumulated);
        }

        if(attackIntervalMultiplier != 1.0f)
        {
            foreach(var cooldown in boss.Components.GetAll<CooldownAttack>(FindMode.EverythingInSelfAndDescendants))
                cooldown.AttackInterval =
                    MathF.Max(MinAttackInterval, cooldown.AttackInterval * attackIntervalMultiplier);
        }

        var movement = boss.Components.Get<BushBossMovement>(FindMode.EverythingInSelfAndDescendants);
        if(movement != null)
        {
            if(speedMultiplier != 1.0f) movement.Speed *= speedMultiplier;
            // The dash multiplier scales DashSpeed on the movement component.
            if(dashDistanceMultiplier != 1.0f) movement.DashSpeed *= dashDistanceMultiplier;
        }
    }

    private void applyBuffsIncremental( GameObject boss,
        float healthFactor, float damageFactor, float speedFactor,
        float slashScaleFactor, float dashFactor, float intervalFactor )
    {
        var health = boss.Components.Get<Health>(FindMode.EverythingInSelfAndDescendants);
        health?.scaleMaxHealth(healthFactor);

        foreach(var attack in boss.Components.GetAll<Attack>(FindMode.EverythingInSelfAndDescendants))
            attack.AttackPower *= damageFactor;

        foreach(var slash in boss.Components.GetAll<SlashAttack>(FindMode.EverythingInSelfAndDescendants))
            slash.multiplySlashScale(slashScaleFactor);

        if(intervalFactor != 1.0f)
        {
            foreach(var cooldown in boss.Components.GetAll<CooldownAttack>(FindMode.EverythingInSelfAndDescendants))
                cooldown.AttackInterval =
                    MathF.Max(MinAttackInterval, cooldown.AttackInterval * intervalFactor);
        }

        var movement = boss.Components.Get<BushBossMovement>(FindMode.EverythingInSelfAndDescendants);
        if(movement == null) return;
        movement.Speed      *= speedFactor;
        movement.DashSpeed  *= dashFactor;
    }

    private Vector3 getPlanarSpawnPosition()
    {
        var hero = findHero();
        // With no hero, the boss spawns under the summoner itself, with Z flattened to 0 until
        // terrain height is found.
        if(hero == null) return WorldPosition.WithZ(0.0f);

        // A random angle places the boss on a circle of radius SpawnDistance around the hero, e.g.
        // angle 0 puts it SpawnDistance along +X.
        float angle = Sandbox.Game.Random.Float(0.0f, MathF.PI * 2.0f);
        var direction = new Vector3(MathF.Cos(angle), MathF.Sin(angle), 0.0f);
        var heroPos = hero.WorldPosition;
        return new Vector3(
            heroPos.x + direction.x * SpawnDistance,
            heroPos.y + direction.y * SpawnDistance,
            0.0f);
    }

    private Vector3 getBossPositionAboveTerrain( Vector3 planarPosition, float terrainZ )
    {
        float bottomOffset = getColliderBottomOffset(BossPrefab);
        // Lifting by the collider's bottom offset puts the collider's base SpawnHeightOffset above
        // the ground, e.g. ground 100, offset 2, bottom offset -36 gives Z 138.
        float spawnZ = terrainZ + SpawnHeightOffset - bottomOffset;
        return new Vector3(planarPosition.x, planarPosition.y, spawnZ);
    }

    private float getTerrainSurfaceZ( Vector3 planarPosition )
    {
        // Height sources are tried in order: terrain raycast, the hero's collider bottom, the
        // world generator's ground height, then 0.
        if(tryGetTerrainHeight(planarPosition, out float terrainZ))
        {
            return terrainZ;
        }

        var hero = findHero();

        if(hero != null && hero.IsValid())
            return getColliderBottomWorldZ(hero);

        return getFallbackTerrainHeight();
    }

    private float getFallbackTerrainHeight()
    {
        foreach(var generator in Scene.GetAllComponents<InfiniteWorldGenerator>())
            return generator.GroundHeight;
        return 0.0f;
    }

    private static float getColliderBottomOffset( GameObject gameObject )
    {
        if(gameObject == null || !gameObject.IsValid()) return 0.0f;
        var collider = gameObject.Components.Get<BoxCollider>(FindMode.EverythingInSelfAndDescendants);
        if(collider == null) return 0.0f;
        // The bottom of the box, in local units, is its centre minus half its height, scaled by
        // the object's world Z scale; e.g. centre 36 and height 72 at scale 1 give 0.
        return (collider.Center.z - collider.Scale.z * 0.5f) * gameObject.WorldScale.z;
    }

    private static float getColliderBottomWorldZ( GameObject gameObject )
    {
        return gameObject.WorldPosition.z + getColliderBottomOffset(gameObject);
    }

    private bool tryGetTerrainHeight( Vector3 planarPosition, out float terrainZ )
    {
        terrainZ = 0.0f;
        if(string.IsNullOrWhiteSpace(TerrainTag)) return false;

        float rayStartZ = getTerrainRayStartHeight();
        var rayStart = new Vector3(planarPosition.x, planarPosition.y, rayStartZ);
        var ray = new Ray(rayStart, Vector3.Down);
        // The ray length reaches from the start height down to Z = -TerrainRayStartHeight, e.g.
        // start 4096 with 8192 gives length 12288.
        float distance = rayStartZ + TerrainRayStartHeight;

        var hit = Scene.Trace
            .Ray(ray, distance)
            .WithTag(TerrainTag)
            .Run();

        if(hit.Hit && hasTerrainTag(hit.GameObject, TerrainTag))
        {
            terrainZ = hit.HitPosition.z;
            return true;
        }

        // A second, unfiltered trace is accepted only if the hit object or one of its ancestors
        // carries the terrain tag.
        var fallbackHit = Scene.Trace
            .Ray(ray, distance)
            .Run();

        if(!fallbackHit.Hit || !hasTerrainTag(fallbackHit.GameObject, TerrainTag)) return false;

        terrainZ = fallbackHit.HitPosition.z;
        return true;
    }

    private float getTerrainRayStartHeight()
    {
        var hero = findHero();
        if(hero != null && hero.IsValid())
            return MathF.Max(hero.WorldPosition.z + 512.0f, TerrainRayStartHeight * 0.5f);

        return TerrainRayStartHeight;
    }

    private static bool hasTerrainTag( GameObject hitObject, string terrainTag )
    {
        // Walks up the parent chain so terrain pieces whose tag sits on a parent object still
        // count.
        while(hitObject != null && hitObject.IsValid())
        {
            if(hitObject.Tags.Has(terrainTag)) return true;
            hitObject = hitObject.Parent;
        }

        return false;
    }

    private GameObject findHero()
    {
        // Returns the first valid object carrying HeroTag; when several exist, which one comes
        // first depends on the scene query.
        foreach(var go in Scene.FindAllWithTag(HeroTag))
        {
            if(go != null && go.IsValid()) return go;
        }

        return null;
    }

    private void subscribeBoss( GameObject boss )
    {
        // The boss's Health is kept so the timer can kill it and so the death handler can be
        // removed later.
        bossHealth = boss.Components.Get<Health>(FindMode.EverythingInSelfAndDescendants);
        if(bossHealth == null) return;
        bossHealth.onDied += onBossDied;
    }

    private void unsubscribeBoss()
    {
        if(bossHealth == null) return;
        bossHealth.onDied -= onBossDied;
        bossHealth = null;
    }

    private void onBossDied()
    {
        // Unsubscribing first lets a boss that stays in the scene after death no longer reach this
        // handler.
        unsubscribeBoss();
        activeBoss = null;
        bossActive = false;
        bossTimeRemaining = 0.0f;
        chargeBaseline = source?.TotalPointsEarned ?? chargeBaseline;
        charge = 0;
        setGameMode(GameModeType.Attack);
    }

    [EventAttributes.BossSummon]
    private void setGameMode( GameModeType mode )
    {
        // The mode change is wrapped with the BossSummon attribute and handed to the event system;
        // the actual switch happens in Resume.
        EventSystem.onEventCall( new WrappedMethod
        {
            Object = this,
            Attributes = [new EventAttributes.BossSummonAttribute()],
            Resume = () =>
            {
                // The game-mode commands are resolved on first use and cached; if none exist the
                // mode change does nothing.
                gameModeCommands ??= Scene.GetAllComponents<IGameModeCommands>().FirstOrDefault();
                gameModeCommands?.setMode(mode);
            }
        }, mode );
    }

    public float ChargeFraction
    {
        get
        {
            // While a boss is alive the bar shows remaining time instead of charge, e.g. 30 of 60
            // seconds gives 0.5.
            if(bossActive && BossTimeLimit > 0.0f)
                return Math.Clamp(bossTimeRemaining / BossTimeLimit, 0.0f, 1.0f);
            if(Capacity <= 0) return 0.0f;
            // Outside a fight, e.g. 150 of 300 points gives 0.5.
            return Math.Clamp((float)charge / Capacity, 0.0f, 1.0f);
        }
    }

    public int ChargePoints => charge;
    public int ChargeCapacity => Capacity;
    public bool IsFull => Capacity > 0 && charge >= Capacity;
    /// <summary>
    /// Summoning needs a full charge, no live boss and an assigned prefab; cutscenes are checked
    /// separately in summon.
    /// </summary>
    public bool CanSummon => IsFull && !bossActive && BossPrefab != null;
    public bool IsBossActive => bossActive;
    /// <summary>
    /// Focus falls back to the hero when no boss is active or the boss object is no longer valid.
    /// </summary>
    public GameObject FocusTarget => bossActive && activeBoss != null && activeBoss.IsValid()
        ? activeBoss
        : findHero();
}
