using System.Collections.Generic;
using Sandbox;
using TheFirstSpark.AI;

/// <summary>
/// Contrôleur IA pour les animaux non-hostiles : errance + fuite + comportement de troupeau.
/// Les prédateurs hostiles utilisent <see cref="MeleeChaserAi"/> à la place.
/// Délègue le mouvement à <see cref="NpcMovement"/>.
/// </summary>
public sealed partial class AnimalAiController : Component
{
    /// <summary>Panique immédiate si un joueur entre dans ce rayon (sans cône).</summary>
    [Property] public float PanicRange { get; set; } = 120f;

    /// <summary>Durée d'inertie après déclenchement de la fuite (le joueur peut sortir du cône).</summary>
    [Property] public float FleeInertiaSeconds { get; set; } = 2.5f;

    /// <summary>Rayon dans lequel les congénères perçoivent l'alerte de troupeau.</summary>
    [Property] public float HerdAlertRadius { get; set; } = 300f;

    // Registre statique des alertes par clé de troupeau (scene × species).
    private static readonly Dictionary<long, (Vector3 FleeDir, Vector3 Origin, float Time)> HerdAlerts = new();
    private const float HerdAlertMaxAge = 3f;

    private AnimalSpeciesConfig _cfg;
    private NpcMovement _movement;
    private HealthComponent _health;

    private GameObject _fleeSource;
    private TimeSince _sinceFleeStart;
    private bool _fleeing;

    protected override void OnStart()
    {
        _cfg      = Components.Get<AnimalSpeciesConfig>();
        _movement = Components.Get<NpcMovement>();
        _health   = Components.Get<HealthComponent>();

        // Appliquer la config espèce sur le NpcMovement si présent
        if ( _movement != null )
        {
            _movement.WanderRadius   = _cfg?.WanderRadius ?? 280f;
            _movement.WanderInterval = _cfg?.WanderIntervalSeconds ?? 2.8f;
        }
    }

    protected override void OnFixedUpdate()
    {
        if ( !GameNetworkAuthority.IsOfflineOrHost ) return;
        if ( _cfg == null || _movement == null ) return;

        // Les prédateurs hostiles sont gérés par MeleeChaserAi
        if ( _cfg.Hostile ) return;

        if ( _health != null && !_health.IsAlive ) return;

        Vector3 wish = ComputeWish();

        if ( wish.LengthSquared > 4f )
            WorldRotation = Rotation.LookAt( wish.Normal, Vector3.Up );

        UpdateMoodBubble( _fleeing );
        _movement.Drive( wish, allowNavMesh: true );
    }

    // ── Troupeau ──────────────────────────────────────────────────────────────

    private void PublishHerdAlert( Vector3 fleeDir )
    {
        long key = HerdKey();
        HerdAlerts[key] = ( fleeDir, WorldPosition, Time.Now );
    }

    private bool TryConsumeHerdAlert( out Vector3 fleeDir )
    {
        fleeDir = default;
        long key = HerdKey();
        if ( !HerdAlerts.TryGetValue( key, out var alert ) ) return false;
        if ( Time.Now - alert.Time > HerdAlertMaxAge ) { HerdAlerts.Remove( key ); return false; }
        if ( ( alert.Origin - WorldPosition ).Length > HerdAlertRadius ) return false;
        fleeDir = alert.FleeDir;
        return true;
    }

    private long HerdKey()
    {
        int sceneHash = Scene?.GetHashCode() ?? 0;
        int cfgHash   = _cfg?.GameObject.Name?.GetHashCode() ?? 0; // espèce = nom du prefab, commun aux congénères
        return ((long)sceneHash << 32) | (uint)cfgHash;
    }

    // ── Détection ─────────────────────────────────────────────────────────

    private GameObject FindNearestPlayer( float maxRange )
    {
        GameObject best  = null;
        float       bestD = float.MaxValue;
        ScenePlayerRegistry.ForEachInScene( Scene, pc =>
        {
            float d = ( pc.WorldPosition - WorldPosition ).Length;
            if ( d > maxRange || d >= bestD ) return;
            bestD = d;
            best  = pc.GameObject;
        } );
        return best;
    }

    // ── Bulle d'humeur (animaux) ───────────────────────────────────────────────

    private void UpdateMoodBubble( bool isFleeing )
    {
        var sync = Components.Get<NpcAiMoodSync>();
        if ( sync == null || !GameNetworkAuthority.IsOfflineOrHost ) return;

        sync.Mood = isFleeing ? NpcAiMood.Alert : NpcAiMood.Idle;
    }
}
