/*
 * Keeps host-authoritative health for players and other entities; on this page, every change to
 * health or death state runs only when GameNetworkAuthority reports offline or host. On start, the
 * host gives each component a numeric id in a static registry, so network hits can find their
 * target by that id. Each host fixed update runs heal-over-time, starvation and well-fed
 * regeneration in that order, then any player respawn whose timer has passed. Damage that reaches
 * zero either schedules a respawn for an object with a PlayerController or destroys the object.
 * Changes to health and death state drive a damage flash and hide or show the body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sandbox;

/// <summary>PV répliqués depuis le host (<see cref="SyncFlags.FromHost"/>). Utilisé par joueurs, ennemis, dummies optionnels. Mort : ennemis détruits (sauf <see cref="DestroyOnDeath"/> false) ; joueur masqué puis respawn host après <see cref="RespawnDelaySeconds"/>.</summary>
public sealed class HealthComponent : Component, IDamageable
{
    [Property]
    public float MaxHealth { get; set; } = 100f;

    [Sync(SyncFlags.FromHost), Change(nameof( OnCurrentHealthChanged))]
    public float CurrentHealth
    {
        get => _currentHealth;
        // The setter calls the change handler itself whenever the value really changes, so
        // host-side writes get the same reaction as replicated ones. Writing an equal value does
        // nothing.
        set { var old = _currentHealth; _currentHealth = value; if (old != value) OnCurrentHealthChanged(old, value); }
    }

    private float _currentHealth;

    /// <summary>Identifiant stable pour les hits réseau (hitscan). Assigné par le host.</summary>
    [Sync(SyncFlags.FromHost)]
    public int DamageSyncId { get; set; }

    [Property] public Faction Faction { get; set; } = Faction.Neutral;

    /// <summary>Si true, les dégâts dont l’attaquant est un joueur (présence <see cref="PlayerController"/>) sont ignorés (lapins, etc.).</summary>
    [Property]
    public bool ImmuneToPlayerWeapons { get; set; }

    /// <summary>Si false, l’entité n’est pas détruite à 0 PV (ex. dummy de test).</summary>
    [Property]
    public bool DestroyOnDeath { get; set; } = true;

    /// <summary>Délai respawn joueur (host), ignoré pour les non-joueurs.</summary>
    [Property]
    public float RespawnDelaySeconds { get; set; } = 5f;

    /// <summary>Fraction de <see cref="PlayerController.HungerMax"/> au-dessus de laquelle la vie remonte lentement (joueur).</summary>
    [Property]
    [Range(0f, 1f)]
    public float WellFedMinHungerFraction { get; set; } = 0.9f;

    /// <summary>PV/seconde régénérés sur le host quand le joueur est assez rassasié (très lent).</summary>
    [Property]
    public float WellFedHealthRegenPerSecond { get; set; } = 0.25f;

    /// <summary>Dégâts périodiques quand un joueur est à 0 faim.</summary>
    [Property]
    public float StarvationDamage { get; set; } = 1f;

    /// <summary>Intervalle en secondes entre deux ticks de dégâts de famine.</summary>
    [Property]
    public float StarvationDamageIntervalSeconds { get; set; } = 2f;

    /// <summary>Mort « gameplay » : masquage + pas de contrôle jusqu’au respawn (répliqué).</summary>
    [Sync(SyncFlags.FromHost), Change(nameof(OnIsDeadChanged))]
    public bool IsDead
    {
        get => _isDead;
        set { var old = _isDead; _isDead = value; if (old != value) OnIsDeadChanged(old, value); }
    }

    private bool _isDead;

    public bool IsAlive => CurrentHealth > 0f && !IsDead;

    /// <summary>
    /// Starts at 1 so that 0 can keep meaning "unassigned". The counter is static, so all instances
    /// share it.
    /// </summary>
    private static int _nextHostSyncId = 1;

    /// <summary>
    /// Keyed by DamageSyncId. It is filled on the host in OnStart and emptied in OnDestroy.
    /// </summary>
    private static readonly Dictionary<int, HealthComponent> Registry = [];

    private bool _respawnScheduled;

    private TimeUntil _respawnIn;

    private float _healOverTimePerSecond;

    private float _healOverTimeRemainingSeconds;

    /// <summary>
    /// Seconds spent at zero hunger since the last starvation tick. It is reset whenever hunger is
    /// above zero.
    /// </summary>
    private float _starvationDamageAccumulator;

    protected override void OnStart()
    {
        if (!GameNetworkAuthority.IsOfflineOrHost)
            return;

        // Only a zero id gets a new one, so an id that was already set is kept.
        if (DamageSyncId == 0)
            DamageSyncId = _nextHostSyncId++;

        if (DamageSyncId != 0)
            Register(this);

        // Fills a fresh component to full health, for example 0 → 100. Because the old value is 0,
        // the change handler plays no flash.
        if (CurrentHealth <= 0f && MaxHealth > 0f && !IsDead)
            CurrentHealth = MaxHealth;
    }

    protected override void OnDestroy()
    {
        // The identity check stops this from removing a registry entry that another component with
        // the same id has since overwritten.
        if (DamageSyncId != 0 && Registry.TryGetValue(DamageSyncId, out var h) && h == this)
            Registry.Remove(DamageSyncId);
    }

    protected override void OnFixedUpdate()
    {
        if (!GameNetworkAuthority.IsOfflineOrHost)
            return;

        HostTickHealOverTime();
        HostTickStarvationDamage();
        HostTickWellFedPlayerRegen();

        if (!_respawnScheduled)
            return;

        // _respawnIn tests true once its countdown has run out.
        if (!_respawnIn)
            return;

        _respawnScheduled = false;
        HostPerformPlayerRespawn();
    }

    /// <summary>Host : vie qui remonte lentement si le joueur a assez de faim.</summary>
    private void HostTickWellFedPlayerRegen()
    {
        var player = GameObject.Components.Get<PlayerController>();
        if (player == null)
            return;
        if (IsDead || CurrentHealth <= 0f)
            return;
        if (CurrentHealth >= MaxHealth - 0.0001f)
            return;

        // For example, with HungerMax 100 and fraction 0.9, regen needs Hunger ≥ 90. At 0.25 HP/s,
        // a 0.02 s tick adds 0.005 HP.
        var minHungerForRegen = player.HungerMax * WellFedMinHungerFraction;
        if (player.Hunger < minHungerForRegen)
            return;

        CurrentHealth = Math.Min(MaxHealth, CurrentHealth + WellFedHealthRegenPerSecond * Time.Delta);
    }

    /// <summary>Host : à 0 faim, le joueur perd des PV à intervalle régulier.</summary>
    private void HostTickStarvationDamage()
    {
        var player = GameObject.Components.Get<PlayerController>();
        if (player == null)
            return;
        if (IsDead || CurrentHealth <= 0f)
            return;

        if (player.Hunger > 0f)
        {
            _starvationDamageAccumulator = 0f;
            return;
        }

        // The 0.05 s floor stops a zero or negative setting from hitting on every tick.
        // Subtracting the interval, rather than zeroing it, keeps the leftover: 2.03 s of
        // accumulated time gives one hit and leaves 0.03 s.
        var intervalSeconds = Math.Max(0.05f, StarvationDamageIntervalSeconds);
        _starvationDamageAccumulator += Time.Delta;
        if (_starvationDamageAccumulator < intervalSeconds)
            return;

        _starvationDamageAccumulator -= intervalSeconds;
        // The attacker is null, so ImmuneToPlayerWeapons never blocks starvation. This damage can
        // kill and reach OnDied.
        ApplyDamage(StarvationDamage, null);
    }

    private void HostTickHealOverTime()
    {
        // Clears any pending heal at death, so it can't resume after a respawn.
        if (IsDead || CurrentHealth <= 0f)
        {
            _healOverTimeRemainingSeconds = 0f;
            _healOverTimePerSecond = 0f;
            return;
        }

        if (_healOverTimeRemainingSeconds <= 0f || _healOverTimePerSecond <= 0f)
            return;

        // The last step is capped at the time left: with 10 HP/s, a 0.01 s remainder and a 0.02 s
        // delta, it adds 0.1 HP.
        var deltaSeconds = Math.Min(Time.Delta, _healOverTimeRemainingSeconds);
        CurrentHealth = Math.Min(MaxHealth, CurrentHealth + _healOverTimePerSecond * deltaSeconds);
        _healOverTimeRemainingSeconds -= deltaSeconds;

        // Reaching full health ends the heal early and drops the rest of its duration.
        if (_healOverTimeRemainingSeconds <= 0f || CurrentHealth >= MaxHealth - 0.0001f)
        {
            _healOverTimeRemainingSeconds = 0f;
            _healOverTimePerSecond = 0f;
        }
    }

    public void ApplyHealInstant(float amount)
    {
        if (!GameNetworkAuthority.IsOfflineOrHost || amount <= 0f || IsDead || CurrentHealth <= 0f)
            return;

        CurrentHealth = Math.Min(MaxHealth, CurrentHealth + amount);
    }

    public void ApplyHealOverTime(float healPerSecond, float durationSeconds)
    {
        if (!GameNetworkAuthority.IsOfflineOrHost || healPerSecond <= 0f || durationSeconds <= 0f || IsDead || CurrentHealth <= 0f)
            return;

        // A new heal replaces the rate and keeps the longer duration. With 3 s remaining, (2, 10)
        // gives 2 HP/s for 10 s, while (8, 1) gives 8 HP/s for the remaining 3 s.
        _healOverTimePerSecond = healPerSecond;
        _healOverTimeRemainingSeconds = Math.Max(_healOverTimeRemainingSeconds, durationSeconds);
    }

    private static void Register(HealthComponent h)
    {
        if (h.DamageSyncId == 0)
            return;

        // A duplicate id replaces the earlier entry.
        Registry[h.DamageSyncId] = h;
    }

    /// <summary>Résolution host après réplication (ou scène locale).</summary>
    public static bool TryGetByDamageSyncId(int id, out HealthComponent health) =>
        Registry.TryGetValue(id, out health);

    /// <summary>Host uniquement.</summary>
    public void ApplyDamage(float amount, GameObject attacker)
    {
        if (!GameNetworkAuthority.IsOfflineOrHost || amount <= 0f || IsDead)
            return;
        if (CurrentHealth <= 0f)
            return;
        // Immunity applies only when there is an attacker and it has a PlayerController; a null
        // attacker always gets through.
        if (ImmuneToPlayerWeapons && attacker != null && attacker.Components.Get<PlayerController>() != null)
            return;

        // Health is clamped at 0. Because later calls return on CurrentHealth <= 0, OnDied runs
        // only once per death.
        CurrentHealth = Math.Max(0f, CurrentHealth - amount);
        if (CurrentHealth <= 0f)
            OnDied();
    }

    private void OnCurrentHealthChanged(float oldValue, float newValue)
    {
        // Reacts only to drops of more than 0.001 from a living value, so heals, the respawn
        // refill and tiny changes don't flash.
        if (newValue >= oldValue - 0.001f)
            return;
        if (oldValue <= 0f)
            return;

        var flash = GameObject.Components.Get<DamageFlashReceiver>(false);
        // The flash receiver is created on demand the first time this object takes damage.
        if (flash == null || !flash.IsValid)
            flash = GameObject.Components.Create<DamageFlashReceiver>(startEnabled: true);

        flash.PlayFlash();
    }

    private void OnDied()
    {
        // Logging runs before the host check.
        Log.Info($"[Health] {GameObject.Name} mort (faction={Faction})");
        if (!GameNetworkAuthority.IsOfflineOrHost) return;

        var player = GameObject.Components.Get<PlayerController>();
        if (player != null)
        {
            // Vehicle and interior state is cleared before the object is marked dead. The respawn
            // delay is never shorter than 0.1 s.
            player.HostClearVehicleAndInteriorForDeath();
            IsDead = true;
            _respawnScheduled = true;
            _respawnIn = (TimeUntil)Math.Max(0.1f, RespawnDelaySeconds);
            return;
        }

        // With DestroyOnDeath false, a non-player stays at 0 HP without IsDead. The health checks
        // in ApplyDamage and the heal methods then leave it untouched.
        if (DestroyOnDeath)
            GameObject.Destroy();
    }

    private void HostPerformPlayerRespawn() {
        var player = GameObject.Components.Get<PlayerController>();
        if (player == null) return;

        // If no random spawn is found, it falls back to the GameManager's position (or its own),
        // raised 50 units, with identity rotation.
        if (!GameManager.TryGetRandomSpawnWorldTransform(
                GameObject.Scene,
                out var spawn,
                out var respawnRotation,
                out _)) {
            var gm = GameObject.Scene?.GetAllComponents<GameManager>().FirstOrDefault();
            spawn = gm != null ? gm.WorldPosition : WorldPosition;
            spawn += Vector3.Up * 50f;
            respawnRotation = Rotation.Identity;
        }

        var cc = player.Components.Get<CharacterController>(false);
        // The controller is turned off while the object is moved. Clearing Parent makes the world
        // position absolute, free of any former parent. The second Get includes disabled
        // components so the controller can be found and turned back on.
        if (cc != null)
            cc.Enabled = false;
        GameObject.Parent = null;
        GameObject.WorldPosition = spawn;
        GameObject.WorldRotation = respawnRotation;
        cc = player.Components.Get<CharacterController>(true);
        if (cc != null)
            cc.Enabled = true;

        // Health is restored before IsDead is cleared. Clearing IsDead then calls
        // ApplyDeathVisual, which turns the controller and renderers back on.
        CurrentHealth = MaxHealth;
        IsDead = false;
        player.RefillStaminaAfterRespawn();
        player.RefillHungerAfterRespawn();
        Log.Info($"[Health] Respawn {GameObject.Name} @ {spawn}");
    }

    private void OnIsDeadChanged(bool oldValue, bool newValue)
    {
        ApplyDeathVisual(newValue);
    }

    private void ApplyDeathVisual(bool dead)
    {
        // Runs wherever IsDead changes: on the host through the setter, and through the Change
        // handler on replicated updates.
        var cc = GameObject.Components.Get<CharacterController>(true);
        if (cc != null)
            cc.Enabled = !dead;

        // EverythingInSelf also returns disabled renderers, so the ones hidden at death are found
        // and shown again on respawn.
        foreach (var mr in GameObject.Components.GetAll<ModelRenderer>(FindMode.EverythingInSelf))
        {
            if (mr != null && mr.IsValid)
                mr.Enabled = !dead;
        }
    }
}
