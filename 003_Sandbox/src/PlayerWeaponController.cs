/*
 * Equips, aims and fires the local player's weapon, and routes every hit through the host. OnStart
 * caches the player, character controller, camera and inventory for the local player only, then
 * builds the weapon model; the host clones it under the holder and network-spawns it, while a
 * client asks the host to do so. Hitscan firing gets muzzle, aim point and spread from
 * TryGetHitscanSpreadContext, jitters each pellet with ApplySpread and traces it. Hits go to the
 * host as dummy indices and health sync ids. The HUD cone methods reuse the same tangent math, so
 * what is drawn matches what is fired.
 */
using Sandbox;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Handles shooting: hitscan raycast(s), spread from movement speed and aim state, cadence.
/// Attach to the player (or player child). Only owner processes input.
/// </summary>
[Description("Handles shooting: hitscan raycast(s), spread from movement speed and aim state, cadence. Attach to the player (or player child). Only owner processes input.")]
public sealed partial class PlayerWeaponController : Component, Sandbox.Internal.IUpdateSubscriber
{
    /// <summary>
    /// Used as the length of hitscan traces and of the camera aim ray, as the distance of the
    /// fallback aim point, and as the end of a tracer for a pellet that hits nothing.
    /// </summary>
    [Property]
    public float HitscanMaxDistance { get; set; } = 4000f;

    /// <summary>
    /// Horizontal speed is divided by this value. It is floored at 0.01 where it is used, so a zero
    /// here cannot divide by zero.
    /// </summary>
    [Property, Description("Vitesse de référence pour le spread (plus elle est <b>basse</b>, plus la marche/course pénalisent vite).")]
    public float SpeedReference { get; set; } = 100f;

    /// <summary>
    /// Worked example: at speed 200 with reference 100 and factor 1.55, the speed term is 3.1. With
    /// a weapon MovementSpreadScale of 1 the multiplier is 1 + 3.1 = 4.1, then clamped to the range
    /// [1, cap].
    /// </summary>
    [Property, Description("Intensité : <code style=\"color: #DCDCDC; background-color: #111111; padding: 4px;\">spreadMultiplier = 1 + (vitesse horizontale / ref) * factor</code>, puis clamp.")]
    public float SpeedSpreadFactor { get; set; } = 1.55f;

    /// <summary>
    /// Used only when the weapon's own MaxMovementSpreadCap is zero or negative.
    /// </summary>
    [Property, Description("Plafond du multiplicateur de spread dû à la vitesse (ex. 8 = jusqu’à 8× le spread de base en sprint).")]
    public float MaxSpeedSpreadMultiplier { get; set; } = 8f;

    /// <summary>
    /// Applied after the speed clamp, so the final multiplier can drop below 1. A standing aim
    /// gives 0.3 × base spread.
    /// </summary>
    [Property, Description("When aiming, spread is multiplied by this (e.g. 0.3 = much more accurate).")]
    public float AimSpreadMultiplier { get; set; } = 0.3f;

    [Property, Description("Duration in seconds for bullet tracer visual (line from player to impact).")]
    public float TracerDuration { get; set; } = HitscanTracerVisual.DefaultDurationSeconds;

    [Property, Description("When true, draw a short debug line at hit position.")]
    public bool DebugDrawHit { get; set; }

    /// <summary>
    /// Overwritten after every weapon spawn with the spawned weapon's direct child named
    /// "MuzzlePoint". It is set to null when spawning fails or when the weapon is spawned on the
    /// host instead.
    /// </summary>
    [Property, Description("Transform from which bullets are fired (e.g. Weapon child). If null, uses a fallback in front of player.")]
    public GameObject MuzzlePoint { get; set; }

    /// <summary>
    /// When null, the first child of this object named "Weapon" is used instead. The holder's
    /// position is also the pivot for aim direction.
    /// </summary>
    [Property, Description("Where weapon prefabs are parented on the player (e.g. hand).")]
    public GameObject WeaponHolder { get; set; }

    [Property, Description("Registry mapping weapon IDs to prefabs. If null, uses first WeaponRegistry in scene.")]
    public WeaponRegistry Registry { get; set; }

    /// <summary>
    /// Assigned as a uniform LocalScale on the cloned weapon root after it is parented.
    /// </summary>
    [Property, Description("Scale applied to weapon models (0.5 = half size).")]
    public float WeaponScale { get; set; } = 0.5f;

    [Sync, Description("Direction the weapon aims (set by client, used by host for replication).")]
    public Vector3 AimDirection { get; set; }

    /// <summary>
    /// Resolved again on every clone, from the scene and the assigned Registry property.
    /// </summary>
    private WeaponRegistry GetRegistry() => WeaponRegistryLocator.Resolve(Scene, Registry);

    [Description("Fallback quand WeaponRegistry introuvable (ex. client). Charge le prefab par chemin.")]
    private static string GetWeaponPrefabPath(string weaponId)
    {
        return weaponId switch
        {
            "Pistol" => "prefabs/weapons/Weapon_Pistol.prefab",
            "Shotgun" => "prefabs/weapons/Weapon_Shotgun.prefab",
            "AR" => "prefabs/weapons/Weapon_AR.prefab",
            "Sniper" => "prefabs/weapons/Weapon_Sniper.prefab",
            "Axe" => "prefabs/weapons/Weapon_Axe.prefab",
            "Bow" => "prefabs/weapons/weapon_bow.prefab",
            _ => null
        };
    }

    [Description("Clone l’arme directement sous le holder. Ne laisse pas de copie « template » à la racine de la scène (l’ancien fallback faisait <code style=\"color: #DCDCDC; background-color: #111111; padding: 4px;\">GetPrefabScene().Clone()</code> sans parent → doublon <code style=\"color: #DCDCDC; background-color: #111111; padding: 4px;\">weapon_ar</code> visible dans l’éditeur).")]
    private GameObject CloneWeaponUnderHolder(string weaponId, GameObject holder)
    {
        if (string.IsNullOrEmpty(weaponId) || holder == null || !holder.IsValid)
            return null;

        var registry = GetRegistry();
        if (registry != null && registry.IsValid)
        {
            var prefab = registry.GetPrefab(weaponId);
            if (prefab != null && prefab.IsValid)
                return prefab.Clone(new CloneConfig { Parent = holder });
        }

        var path = GetWeaponPrefabPath(weaponId);
        if (path == null)
            return null;
        if (!ResourceLibrary.TryGet(path, out PrefabFile prefabFile) || prefabFile == null)
            return null;
        var scene = SceneUtility.GetPrefabScene(prefabFile);
        if (scene == null)
            return null;
        return scene.Clone(new CloneConfig { Parent = holder });
    }

    /// <summary>
    /// On the host, replaces the local weapon instance with a clone of the current weapon. On a
    /// client, it only drops its reference and asks the host to spawn, because the host owns the
    /// networked instance.
    /// </summary>
    private void UpdateActiveWeaponVisual()
    {
        var holder = WeaponHolder
            ?? GameObject.Children?.FirstOrDefault(c => c.Name == "Weapon");
        if (holder == null || !holder.IsValid)
        {
            Log.Warning("[PlayerWeaponController] WeaponHolder null - arme non affichée");
            return;
        }

        // Only the host destroys the old instance, because the host network-spawned it. A client
        // just forgets its reference.
        if (_activeWeaponInstance != null && _activeWeaponInstance.IsValid)
        {
            if (Networking.IsHost)
                _activeWeaponInstance.Destroy();
            _activeWeaponInstance = null;
        }

        if (!Networking.IsHost)
        {
            // An empty id is sent when no weapon is equipped. MuzzlePoint is cleared because this
            // machine now holds no local weapon instance.
            WeaponSpawnRpc.HostSpawnWeapon(_currentWeapon?.Id ?? "");
            MuzzlePoint = null;
            return;
        }

        _activeWeaponInstance = CloneWeaponUnderHolder(_currentWeapon?.Id ?? "", holder);

        // With no equipped weapon the id is empty and the clone is null. No warning is logged in
        // that case, since nothing was expected.
        if (_activeWeaponInstance == null || !_activeWeaponInstance.IsValid)
        {
            if (_currentWeapon != null)
                Log.Warning($"[PlayerWeaponController] Prefab introuvable pour {_currentWeapon.Id}");
            MuzzlePoint = null;
            return;
        }

        // The transform is reset after cloning so the weapon sits exactly at the holder origin
        // with the holder's orientation.
        _activeWeaponInstance.Parent = holder;
        _activeWeaponInstance.LocalPosition = Vector3.Zero;
        _activeWeaponInstance.LocalRotation = Rotation.Identity;
        _activeWeaponInstance.LocalScale = WeaponScale;
        _activeWeaponInstance.Enabled = true;
        // Only the root and its direct children are force-enabled. Deeper descendants keep their
        // prefab state.
        foreach (var child in _activeWeaponInstance.Children)
        {
            if (child != null && child.IsValid)
                child.Enabled = true;
        }
        // Falls back to the local connection when this object has no network owner, so an offline
        // host still spawns the weapon.
        var owner = GameObject.Network?.Owner ?? Connection.Local;
        if (owner != null)
            _activeWeaponInstance.NetworkSpawn(owner);
        MuzzlePoint = FindMuzzlePointUnderWeapon(_activeWeaponInstance);
    }

    [Description("Appelé par GameManager sur le host pour spawn l'arme du client.")]
    public void HostSpawnWeaponInternal(string weaponId)
    {
        Log.Info($"[Weapon] HOST HostSpawnWeaponInternal({weaponId}) pour {GameObject.Name}");
        var holder = WeaponHolder
            ?? GameObject.Children?.FirstOrDefault(c => c.Name == "Weapon");
        if (holder == null || !holder.IsValid)
        {
            Log.Warning("[Weapon] HOST: holder null!");
            return;
        }

        if (_activeWeaponInstance != null && _activeWeaponInstance.IsValid)
        {
            _activeWeaponInstance.Destroy();
            _activeWeaponInstance = null;
        }

        // Placed after the destroy step, so an empty id clears the current weapon without creating
        // a new one.
        if (string.IsNullOrEmpty(weaponId)) return;

        _activeWeaponInstance = CloneWeaponUnderHolder(weaponId, holder);

        if (_activeWeaponInstance == null || !_activeWeaponInstance.IsValid)
        {
            Log.Warning($"[Weapon] HOST: prefab introuvable pour {weaponId}");
            return;
        }

        _activeWeaponInstance.Parent = holder;
        _activeWeaponInstance.LocalPosition = Vector3.Zero;
        _activeWeaponInstance.LocalRotation = Rotation.Identity;
        _activeWeaponInstance.LocalScale = WeaponScale;
        _activeWeaponInstance.Enabled = true;
        foreach (var child in _activeWeaponInstance.Children)
        {
            if (child != null && child.IsValid)
                child.Enabled = true;
        }

        var owner = GameObject.Network?.Owner;
        if (owner != null)
        {
            _activeWeaponInstance.NetworkSpawn(owner);
            Log.Info($"[Weapon] HOST: arme créée + NetworkSpawn pour {owner.DisplayName}");
        }
        else
        {
            Log.Warning("[Weapon] HOST: owner null!");
        }
        MuzzlePoint = FindMuzzlePointUnderWeapon(_activeWeaponInstance);
    }

    /// <summary>
    /// Guide de spread : composant sur le <b>joueur</b> (pas sur l’arme NetworkSpawn), pour ne pas répliquer
    /// les meshes aux autres clients.
    /// </summary>
    [Description("Guide de spread : composant sur le <b>joueur</b> (pas sur l’arme NetworkSpawn), pour ne pas répliquer les meshes aux autres clients.")]
    private void EnsureWeaponSpreadGuide()
    {
        if (!IsLocalPlayer())
            return;
        if (_activeWeaponInstance == null || !_activeWeaponInstance.IsValid)
            return;
        if (_currentWeapon == null || _currentWeapon.FireType != WeaponFireType.Hitscan)
            return;

        var legacy = _activeWeaponInstance.Components.Get<WeaponSpreadGuideVisual>();
        if (legacy != null)
            legacy.Destroy();

        var visual = Components.Get<WeaponSpreadGuideVisual>() ?? Components.Create<WeaponSpreadGuideVisual>();
        visual.Bind(this);
    }

    /// <summary>
    /// Searches direct children only, by exact name. A muzzle nested deeper is not found.
    /// </summary>
    private static GameObject FindMuzzlePointUnderWeapon(GameObject weaponRoot)
    {
        if (weaponRoot == null || !weaponRoot.IsValid)
            return null;
        foreach (var child in weaponRoot.Children)
        {
            if (child != null && child.IsValid && child.Name == "MuzzlePoint")
                return child;
        }
        return null;
    }

    /// <summary>
    /// Returns false when no PlayerController exists on this object or a parent. In a networked
    /// session it compares the player's owner to the local connection; with no local connection it
    /// falls back to !IsProxy.
    /// </summary>
    private bool IsLocalPlayer()
    {
        var player = Components.Get<PlayerController>(FindMode.InSelf | FindMode.InParent);
        if (player == null)
            return false;
        if (Connection.Local != null)
            return player.Network.Owner == Connection.Local;
        return !IsProxy;
    }

    /// <summary>
    /// On non-local instances nothing is cached, so _camera and _player stay null and every spread
    /// or fire path returns early. The inventory must be cached before
    /// RefreshCurrentWeaponFromInventory, and the weapon resolved before the visual is built. The
    /// shot timer is reset to zero.
    /// </summary>
    protected override void OnStart()
    {
        if (!IsLocalPlayer())
            return;
        _player = Components.Get<PlayerController>(FindMode.InSelf | FindMode.InParent);
        _cc = Components.Get<CharacterController>(FindMode.InSelf | FindMode.InParent);
        _camera = Scene.GetAllComponents<CameraComponent>().FirstOrDefault(c => c.IsMainCamera);
        _cameraOcclusion = _camera?.GameObject?.Components.Get<CameraOcclusion>() ?? Scene.GetAllComponents<CameraOcclusion>().FirstOrDefault();
        _inventory = Components.Get<PlayerInventory>(FindMode.InSelf | FindMode.InParent);
        _currentWeaponIndex = 0;
        RefreshCurrentWeaponFromInventory();
        _lastVisualWeapon = _currentWeapon;
        UpdateActiveWeaponVisual();
        _timeSinceLastShot = 0f;
    }

    /// <summary>
    /// Clears the weapon first, so an out-of-range index, a missing inventory or an empty slot all
    /// leave it null.
    /// </summary>
    private void RefreshCurrentWeaponFromInventory()
    {
        _currentWeapon = null;
        if (_inventory != null && _inventory.EquippedWeapons != null && _currentWeaponIndex >= 0 && _currentWeaponIndex < _inventory.EquippedWeapons.Length)
        {
            var w = _inventory.EquippedWeapons[_currentWeaponIndex];
            if (w?.Weapon != null)
                _currentWeapon = w.Weapon;
        }
    }

    /// <summary>
    /// Counts up from the last reset; OnStart sets it to 0.
    /// </summary>
    private TimeSince _timeSinceLastShot;
    private TimeUntil _reloadEnd;
    private bool _isReloading;
    private WeaponData _currentWeapon;
    private GameObject _activeWeaponInstance;
    private PlayerController _player;
    private CharacterController _cc;
    private CameraComponent _camera;
    private CameraOcclusion _cameraOcclusion;
    private PlayerInventory _inventory;
    private int _currentWeaponIndex;
    /// <summary>
    /// Records the weapon the visual was last built for. It is updated together with each
    /// UpdateActiveWeaponVisual call.
    /// </summary>
    private WeaponData _lastVisualWeapon;
    private bool _bowDrawing;
    private TimeSince _bowDrawSince;

    [Description("Spread effectif affiché (1er pellet, avec multiplicateurs vitesse / visée). Local uniquement.")]
    public bool TryGetHitscanSpreadDisplayDegrees(out float spreadDegrees)
    {
        spreadDegrees = 0f;
        if (!IsLocalPlayer())
            return false;
        if (_camera == null)
            _camera = Scene.GetAllComponents<CameraComponent>().FirstOrDefault(c => c.IsMainCamera);
        return TryGetHitscanSpreadContext(out _, out _, out spreadDegrees);
    }

    [Description("Affichage local du spread du 1er pellet (sans <span style=\"color: #4EC9B0;\">WeaponData</span>.<span style=\"color: #DCDCDC;\">PelletSpreadDegrees</span>). " +
                 "Même base tangentielle et même <code style=\"color: #DCDCDC; background-color: #111111; padding: 4px;\">t = tan(spreadRad)·0.5</code> que " +
                 "<span style=\"color: #4EC9B0;\">PlayerWeaponController</span>.<span style=\"color: #DCDCAA;\">ApplySpread</span>(<span style=\"color: #86C691;\">Vector3</span>,<span style=\"color: #86C691;\">float</span>) ; " +
                 "bords = diagonales opposées du carré aléatoire <code style=\"color: #DCDCDC; background-color: #111111; padding: 4px;\">(±t,±t)</code> (ouverture max du tir).")]
    public bool TryGetHitscanSpreadHudCone(out Vector3 muzzleWorld, out Vector3 aimWorld, out Vector3 dirBoundaryLeft, out Vector3 dirBoundaryRight)
    {
        muzzleWorld = default;
        aimWorld = default;
        dirBoundaryLeft = default;
        dirBoundaryRight = default;
        if (!IsLocalPlayer())
            return false;
        if (_camera == null)
            _camera = Scene.GetAllComponents<CameraComponent>().FirstOrDefault(c => c.IsMainCamera);
        float spreadDeg;
        if (!TryGetHitscanSpreadContext(out muzzleWorld, out aimWorld, out spreadDeg))
            return false;
        // Rejects a muzzle that nearly coincides with the aim point, where the direction would be
        // undefined.
        var d = aimWorld - muzzleWorld;
        if (d.LengthSquared < 0.0001f)
            return false;
        var mainDir = d.Normal;
        // With zero spread both bounds collapse onto the aim direction, so the HUD draws a single
        // line.
        if (spreadDeg <= 0f)
        {
            dirBoundaryLeft = mainDir;
            dirBoundaryRight = mainDir;
            return true;
        }
        var t = GetHitscanSpreadTangentHalfExtent(spreadDeg);
        GetHitscanSpreadTangentBasis(mainDir, out var perp1, out var perp2);
        dirBoundaryLeft = (mainDir + perp1 * t + perp2 * t).Normal;
        dirBoundaryRight = (mainDir - perp1 * t - perp2 * t).Normal;
        return true;
    }

    [Description("Même angle en degrés que <span style=\"color: #4EC9B0;\">PlayerWeaponController</span>.<span style=\"color: #DCDCAA;\">TryGetHitscanSpreadHudCone</span>(<span style=\"color: #86C691;\">Vector3</span>,<span style=\"color: #86C691;\">Vector3</span>,<span style=\"color: #86C691;\">Vector3</span>,<span style=\"color: #86C691;\">Vector3</span>) " +
                 "mais bornes symétriques <b>gauche / droite</b> dans le plan engendré par la visée et l’horizontale monde (<code style=\"color: #DCDCDC; background-color: #111111; padding: 4px;\">Cross(Up, dir)</code>), " +
                 "pour un affichage « à plat » (pas une diagonale haut/bas).")]
    public bool TryGetHitscanSpreadHudFlatCone(out Vector3 muzzleWorld, out Vector3 aimWorld, out Vector3 dirBoundaryLeft, out Vector3 dirBoundaryRight)
    {
        muzzleWorld = default;
        aimWorld = default;
        dirBoundaryLeft = default;
        dirBoundaryRight = default;
        if (!IsLocalPlayer())
            return false;
        if (_camera == null)
            _camera = Scene.GetAllComponents<CameraComponent>().FirstOrDefault(c => c.IsMainCamera);
        if (!TryGetHitscanSpreadContext(out muzzleWorld, out aimWorld, out var spreadDeg))
            return false;
        var d = aimWorld - muzzleWorld;
        if (d.LengthSquared < 0.0001f)
            return false;
        var dir = d.Normal;
        if (spreadDeg <= 0f)
        {
            dirBoundaryLeft = dir;
            dirBoundaryRight = dir;
            return true;
        }

        var t = GetHitscanSpreadTangentHalfExtent(spreadDeg);
        var side = Vector3.Cross(Vector3.Up, dir);
        // Cross(Up, dir) vanishes when aiming straight up or down, so world Forward and then world
        // Right are tried to get a usable side axis.
        if (side.LengthSquared < 0.0001f)
            side = Vector3.Cross(dir, Vector3.Forward);
        if (side.LengthSquared < 0.0001f)
            side = Vector3.Cross(dir, Vector3.Right);
        side = side.Normal;

        dirBoundaryLeft = (dir + side * t).Normal;
        dirBoundaryRight = (dir - side * t).Normal;
        return true;
    }

    private void FireHitscan()
    {
        if (!TryGetHitscanSpreadContext(out var muzzlePos, out var aimPoint, out var spread))
            return;

        // Fires at least one pellet even if PelletsPerShot is zero or negative.
        int pellets = Math.Max(1, _currentWeapon.PelletsPerShot);
        float pelletDegrees = _currentWeapon.PelletSpreadDegrees;

        var starts = new List<Vector3>();
        var ends = new List<Vector3>();
        var orderedDummies = GetOrderedDummyTargets();
        // A set, so a dummy flashes once per shot however many pellets strike it.
        var hitDummies = new HashSet<int>();
        // One entry per pellet, with 0 meaning no damageable hit. A target struck by three pellets
        // appears three times.
        var hitHealthIds = new int[pellets];
        for (int i = 0; i < pellets; i++)
        {
            hitHealthIds[i] = 0;
            float d = spread + (i > 0 ? pelletDegrees : 0f);
            var aimDelta = aimPoint - muzzlePos;
            // Uses the object's forward when the aim point sits on the muzzle, so Normal is never
            // taken of a near-zero vector.
            var forward = aimDelta.LengthSquared > 0.0001f ? aimDelta.Normal : GameObject.WorldRotation.Forward;
            var direction = ApplySpread(forward, d);
            bool hit = TraceHitscan(muzzlePos, direction, HitscanMaxDistance, out var hitPoint, out var hitObject);
            // A miss still yields a tracer that ends at the maximum distance.
            var endPos = hit ? hitPoint : muzzlePos + direction * HitscanMaxDistance;
            starts.Add(muzzlePos);
            ends.Add(endPos);

            if (hit && hitObject != null)
            {
                var dummy = hitObject.Components.Get<DummyTarget>(FindMode.InSelf | FindMode.InParent);
                if (dummy != null)
                {
                    // Dummies are sent by their index in the sorted list, because host and clients
                    // build that list the same way.
                    int idx = orderedDummies.IndexOf(dummy);
                    if (idx >= 0) hitDummies.Add(idx);
                }
                var health = hitObject.Components.Get<HealthComponent>(FindMode.InSelf | FindMode.InParent);
                // Skips dead targets and sync id 0, since 0 is the "no hit" marker in the array.
                if (health != null && health.IsAlive && health.DamageSyncId != 0)
                    hitHealthIds[i] = health.DamageSyncId;
            }
        }

        var startsArr = starts.ToArray();
        var endsArr = ends.ToArray();
        var hitIndices = hitDummies.ToArray();
        float dmg = _currentWeapon?.DamagePerPellet ?? 12f;
        // Damage is credited to the PlayerController's object when one exists on this object or a
        // parent; otherwise it goes to this object.
        var attackerGo = Components.Get<PlayerController>(FindMode.InSelf | FindMode.InParent)?.GameObject ?? GameObject;

        // The host applies the results directly. A client forwards its own trace results, and the
        // host accepts them only from the owner.
        if (Networking.IsHost)
        {
            HitscanTracerVisual.ReplicateOrAppendLocal(startsArr, endsArr);
            ApplyDummyHits(hitIndices);
            BroadcastDummyHits(hitIndices);
            HitscanCombat.ApplyHostDamageForPellets(hitHealthIds, dmg, attackerGo);
        }
        else
        {
            SendTracersToHost(startsArr, endsArr, hitIndices, hitHealthIds, dmg);
        }
        // The sound plays on the shooter's machine in both branches.
        PlayMuzzleFireSound();
    }

    /// <summary>Host-only: spawns the arrow projectile from the muzzle.</summary>
    private void SpawnBowProjectileHost(Vector3 muzzleWorld, Vector3 directionUnit, float chargeSeconds)
    {
        if (!GameNetworkAuthority.IsOfflineOrHost)
            return;
        var attacker = Components.Get<PlayerController>(FindMode.InSelf | FindMode.InParent)?.GameObject ?? GameObject;
        var weaponRoot = _activeWeaponInstance != null && _activeWeaponInstance.IsValid ? _activeWeaponInstance : null;
        ArrowProjectile.SpawnHost(Scene, attacker, GameObject, weaponRoot, muzzleWorld, directionUnit, chargeSeconds);
    }

    [Rpc.Host]
    private void RequestHostBowFire(Vector3 muzzleWorld, Vector3 directionUnit, float chargeSeconds)
    {
        // Rejects requests from any connection other than this object's owner.
        if (Rpc.Caller != GameObject.Network?.Owner)
            return;
        SpawnBowProjectileHost(muzzleWorld, directionUnit, chargeSeconds);
    }

    private void FireMelee()
    {
        if (_currentWeapon == null || _currentWeapon.FireType != WeaponFireType.Melee)
            return;

        var muzzlePos = GetMuzzlePosition();
        if (!GetAimPointWorld(out var aimPoint))
            aimPoint = muzzlePos + GameObject.WorldRotation.Forward * _currentWeapon.MeleeRange;

        var aimDelta = aimPoint - muzzlePos;
        var direction = aimDelta.LengthSquared > 0.0001f ? aimDelta.Normal : GameObject.WorldRotation.Forward;
        float range = Math.Max(1f, _currentWeapon.MeleeRange);

        var orderedDummies = GetOrderedDummyTargets();
        var hitDummies = new HashSet<int>();
        int hitHealthSyncId = 0;
        if (TraceHitscan(muzzlePos, direction, range, out var hitPoint, out var hitObject) && hitObject != null)
        {
            var dummy = hitObject.Components.Get<DummyTarget>(FindMode.InSelf | FindMode.InParent);
            if (dummy != null)
            {
                int idx = orderedDummies.IndexOf(dummy);
                if (idx >= 0) hitDummies.Add(idx);
            }
            var health = hitObject.Components.Get<HealthComponent>(FindMode.InSelf | FindMode.InParent);
            if (health != null && health.IsAlive && health.DamageSyncId != 0)
                hitHealthSyncId = health.DamageSyncId;
            if (DebugDrawHit)
                DebugOverlay.Line(muzzlePos, hitPoint, Color.Orange, 0.25f);
        }

        var hitIndices = hitDummies.ToArray();
        var hitHealthArr = new[] { hitHealthSyncId };
        float meleeDamage = _currentWeapon.DamagePerPellet;
        var attackerMelee = Components.Get<PlayerController>(FindMode.InSelf | FindMode.InParent)?.GameObject ?? GameObject;
        if (Networking.IsHost)
        {
            ApplyDummyHits(hitIndices);
            BroadcastDummyHits(hitIndices);
            HitscanCombat.ApplyHostDamageForPellets(hitHealthArr, meleeDamage, attackerMelee);
        }
        else
        {
            SendMeleeHitToHost(hitIndices, hitHealthArr, meleeDamage);
        }
        PlayMuzzleFireSound();
    }

    [Description("Joue le <span style=\"color: #4EC9B0;\">SoundPointComponent</span> sur le MuzzlePoint (prefab arme), si présent.")]
    private void PlayMuzzleFireSound()
    {
        var muzzle = MuzzlePoint != null && MuzzlePoint.IsValid
            ? MuzzlePoint
            : FindMuzzlePointUnderWeapon(_activeWeaponInstance);
        if (muzzle == null || !muzzle.IsValid)
            return;
        var sound = muzzle.Components.Get<SoundPointComponent>(FindMode.InSelf);
        if (sound == null || !sound.IsValid)
            return;

        // On joue un son one-shot temporaire qui hérite du SoundEvent/paramètres de l'arme.
        if (sound.SoundEvent == null)
        {
            sound.StartSound();
            return;
        }

        // Each shot gets its own emitter, fixed at the muzzle's pose at fire time. It does not
        // follow the weapon afterwards.
        var oneShotGo = new GameObject(true, "TempMuzzleFireSound")
        {
            WorldPosition = muzzle.WorldPosition,
            WorldRotation = muzzle.WorldRotation
        };

        var oneShot = oneShotGo.Components.Create<SoundPointComponent>();
        oneShot.SoundEvent = sound.SoundEvent;
        oneShot.PlayOnStart = false;
        oneShot.StopOnNew = false;
        oneShot.SoundOverride = sound.SoundOverride;
        oneShot.Volume = sound.Volume;
        oneShot.Pitch = sound.Pitch;
        oneShot.Force2d = sound.Force2d;
        oneShot.DistanceAttenuationOverride = sound.DistanceAttenuationOverride;
        oneShot.DistanceAttenuation = sound.DistanceAttenuation;
        oneShot.Distance = sound.Distance;
        oneShot.OcclusionOverride = sound.OcclusionOverride;
        oneShot.Occlusion = sound.Occlusion;
        oneShot.OcclusionRadius = sound.OcclusionRadius;
        oneShot.ReflectionOverride = sound.ReflectionOverride;
        oneShot.Reflections = sound.Reflections;
        oneShot.StartSound();

        // The temporary object is set to be destroyed 4 seconds after the shot.
        var cleanup = oneShotGo.Components.Create<TemporaryEffect>();
        cleanup.DestroyAfterSeconds = 4f;
    }

    [Rpc.Host]
    private void SendMeleeHitToHost(int[] hitDummyIndices, int[] hitHealthSyncIds, float damagePerPellet)
    {
        if (Rpc.Caller != GameObject.Network?.Owner)
            return;
        ApplyDummyHits(hitDummyIndices);
        BroadcastDummyHits(hitDummyIndices);
        var attackerGo = Components.Get<PlayerController>(FindMode.InSelf | FindMode.InParent)?.GameObject ?? GameObject;
        HitscanCombat.ApplyHostDamageForPellets(hitHealthSyncIds, damagePerPellet, attackerGo);
    }

    /// <summary>Client -> host: replicate the bullet line and apply dummy damage. Host-only RPC to preserve auth.</summary>
    [Rpc.Host]
    private void SendTracersToHost(Vector3[] starts, Vector3[] ends, int[] hitDummyIndices, int[] hitHealthSyncIds, float damagePerPellet)
    {
        // Only the owner's calls are processed. The starts, ends, indices and ids are taken as the
        // client sent them.
        if (Rpc.Caller != GameObject.Network?.Owner)
            return;
        HitscanTracerVisual.ReplicateOrAppendLocal(starts, ends);
        ApplyDummyHits(hitDummyIndices);
        BroadcastDummyHits(hitDummyIndices);
        var attackerGo = Components.Get<PlayerController>(FindMode.InSelf | FindMode.InParent)?.GameObject ?? GameObject;
        HitscanCombat.ApplyHostDamageForPellets(hitHealthSyncIds, damagePerPellet, attackerGo);
    }

    /// <summary>Returns dummy targets in deterministic order (name, then position) so client and host indices match.</summary>
    private List<DummyTarget> GetOrderedDummyTargets()
    {
        var list = Scene.GetAllComponents<DummyTarget>().ToList();
        list.Sort((a, b) =>
        {
            int cmp = string.CompareOrdinal(a.GameObject.Name, b.GameObject.Name);
            if (cmp != 0) return cmp;
            var pa = a.GameObject.WorldPosition;
            var pb = b.GameObject.WorldPosition;
            if (pa.x != pb.x) return pa.x.CompareTo(pb.x);
            if (pa.y != pb.y) return pa.y.CompareTo(pb.y);
            return pa.z.CompareTo(pb.z);
        });
        return list;
    }

    /// <summary>Host applies hit indices on all dummies; then broadcast so every client sees flash.</summary>
    private void ApplyDummyHits(int[] hitDummyIndices)
    {
        // Ignores null or empty input and non-host callers. Out-of-range indices are skipped,
        // since the list is rebuilt on each call and may differ in size.
        if (hitDummyIndices == null || hitDummyIndices.Length == 0)
            return;
        if (!Networking.IsHost)
            return;
        var dummies = GetOrderedDummyTargets();
        foreach (var index in hitDummyIndices)
        {
            if (index >= 0 && index < dummies.Count)
                dummies[index].WasHitThisFrame = true;
        }
    }

    [Rpc.Broadcast]
    private void BroadcastDummyHits(int[] hitDummyIndices)
    {
        if (hitDummyIndices == null) return;
        var dummies = GetOrderedDummyTargets();
        foreach (var index in hitDummyIndices)
        {
            if (index >= 0 && index < dummies.Count)
                dummies[index].WasHitThisFrame = true;
        }
    }

    [Description("Gets the world position under the cursor (camera ray to cursor, first hit or plane fallback).")]
    private bool GetAimPointWorld(out Vector3 worldPoint)
    {
        worldPoint = default;
        if (_camera == null)
            return false;

        var ray = _camera.ScreenPixelToRay(Mouse.Position);
        var trace = Scene.Trace
            .Ray(new Ray(ray.Position, ray.Forward), HitscanMaxDistance)
            .IgnoreGameObjectHierarchy(GameObject)
            .WithoutTags("weapon_pass");
        if (_activeWeaponInstance != null && _activeWeaponInstance.IsValid)
            trace = trace.IgnoreGameObjectHierarchy(_activeWeaponInstance);
        if (_cameraOcclusion != null)
        {
            foreach (var root in _cameraOcclusion.GetOccluderRootsToIgnoreForLook())
            {
                if (root != null && root.IsValid)
                    trace = trace.IgnoreGameObjectHierarchy(root);
            }
        }
        var result = trace.Run();
        if (result.Hit)
        {
            worldPoint = result.EndPosition;
            return true;
        }

        // A near-horizontal ray never meets the plane, and a negative t means the plane is behind
        // the camera. Both return false.
        if (!MathX.AlmostEqual(ray.Forward.z, 0f, 0.0001f))
        {
            var t = (GameObject.WorldPosition.z - ray.Position.z) / ray.Forward.z;
            if (t >= 0)
            {
                worldPoint = ray.Position + ray.Forward * t;
                return true;
            }
        }

        return false;
    }

    [Description("Direction monde vers la curseur pour orienter l’arme / <span style=\"color: #4EC9B0;\">PlayerWeaponController</span>.<span style=\"color: #DCDCDC;\">AimDirection</span>. " +
                 "Utilise le holder (fixe par rapport à la rotation « extra » du modèle d’arme), pas le muzzle, pour éviter le jitter près du joueur.")]
    private Vector3 GetAimDirectionFromStablePivot(Vector3 aimPointWorld)
    {
        var pivot = GetWeaponAimPivotWorld();
        var dir = aimPointWorld - pivot;
        if (dir.LengthSquared < 1f)
            return Vector3.Zero;
        return dir.Normal;
    }

    [Description("Point d’épaule / slot arme, sans dépendre de _activeWeaponInstance.WorldRotation.")]
    private Vector3 GetWeaponAimPivotWorld()
    {
        var holder = WeaponHolder
            ?? GameObject.Children?.FirstOrDefault(c => c.Name == "Weapon");
        if (holder != null && holder.IsValid)
            return holder.WorldPosition;

        return GameObject.WorldPosition + Vector3.Up * 40f;
    }

    [Description("Même règle que le tir : demi-côté du carré dans le plan tangent (voir " +
                 "<span style=\"color: #4EC9B0;\">PlayerWeaponController</span>.<span style=\"color: #DCDCAA;\">ApplySpread</span>(<span style=\"color: #86C691;\">Vector3</span>,<span style=\"color: #86C691;\">float</span>)).")]
    private static float GetHitscanSpreadTangentHalfExtent(float spreadDegrees)
    {
        if (spreadDegrees <= 0f) return 0f;
        const float d2r = 0.017453292f;
        return MathF.Tan(spreadDegrees * d2r) * 0.5f;
    }

    private static void GetHitscanSpreadTangentBasis(Vector3 forward, out Vector3 perp1, out Vector3 perp2)
    {
        perp1 = Vector3.Cross(forward, Vector3.Forward);
        if (perp1.LengthSquared < 0.01f)
            perp1 = Vector3.Cross(forward, Vector3.Right);
        perp1 = perp1.Normal;
        perp2 = Vector3.Cross(forward, perp1).Normal;
    }

    private static Vector3 ApplySpread(Vector3 forward, float spreadDegrees)
    {
        float t = GetHitscanSpreadTangentHalfExtent(spreadDegrees);
        if (t <= 0f)
            return forward;

        GetHitscanSpreadTangentBasis(forward, out var perp1, out var perp2);

        float u = (Random.Shared.NextSingle() * 2f - 1f) * t;
        float v = (Random.Shared.NextSingle() * 2f - 1f) * t;
        return (forward + perp1 * u + perp2 * v).Normal;
    }

    private bool TryGetHitscanSpreadContext(out Vector3 muzzlePos, out Vector3 aimPoint, out float baseSpreadDegrees)
    {
        muzzlePos = default;
        aimPoint = default;
        baseSpreadDegrees = 0f;
        if (_camera == null || _player == null || _currentWeapon == null || _currentWeapon.FireType != WeaponFireType.Hitscan)
            return false;

        muzzlePos = GetMuzzlePosition();
        if (!GetAimPointWorld(out aimPoint))
        {
            var forward = GameObject.WorldRotation.Forward;
            aimPoint = muzzlePos + forward * HitscanMaxDistance;
        }

        float horizontalSpeed = _cc != null ? _cc.Velocity.WithZ(0f).Length : 0f;
        float speedMultiplier = horizontalSpeed / Math.Max(0.01f, SpeedReference) * SpeedSpreadFactor;
        // A zero or negative weapon factor is treated as 1, not as "no movement penalty".
        float weaponMove = _currentWeapon.MovementSpreadScale <= 0f ? 1f : _currentWeapon.MovementSpreadScale;
        float maxSpeedCap = _currentWeapon.MaxMovementSpreadCap > 0f ? _currentWeapon.MaxMovementSpreadCap : MaxSpeedSpreadMultiplier;
        float moveSpreadMul = 1f + speedMultiplier * weaponMove;
        moveSpreadMul = Math.Clamp(moveSpreadMul, 1f, maxSpeedCap);

        if (_player.IsAiming)
            moveSpreadMul *= AimSpreadMultiplier;

        baseSpreadDegrees = _currentWeapon.BaseSpreadDegrees * moveSpreadMul;
        return true;
    }

    private bool TraceHitscan(Vector3 from, Vector3 direction, out Vector3 hitPoint, out GameObject? hitObject)
    {
        return TraceHitscan(from, direction, HitscanMaxDistance, out hitPoint, out hitObject);
    }

    private bool TraceHitscan(Vector3 from, Vector3 direction, float maxDistance, out Vector3 hitPoint, out GameObject? hitObject)
    {
        hitPoint = default;
        hitObject = null;
        if (!HitscanCombat.TraceHitscan(Scene, from, direction, maxDistance, GameObject, out hitPoint, out hitObject))
            return false;
        if (DebugDrawHit)
            DebugOverlay.Line(from, hitPoint, Color.Red, 0.2f);
        return true;
    }

    [Description("Current equipped weapon data (for UI or other systems).")]
    public WeaponData CurrentWeapon => _currentWeapon;

    [Description("Current slot index 0–3.")]
    public int CurrentSlot => _currentWeaponIndex;

    [Description("Appelé par l'UI pour changer le slot actif (ex: après un drop sur un slot d'arme).")]
    public void SetActiveSlot(int slot)
    {
        if (slot < 0 || slot >= 2) return;
        if (_currentWeaponIndex == slot) return;
        _currentWeaponIndex = slot;
        RefreshCurrentWeaponFromInventory();
        _lastVisualWeapon = _currentWeapon;
        UpdateActiveWeaponVisual();
    }

    private void DrawAimDebugLine(Vector3 from, Vector3 to)
    {
        DebugOverlay.Line(from, to, Color.Yellow, 0.05f);
    }
}
