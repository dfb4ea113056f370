/*
 * A sawmill component holds one log or plank input at its input slot and turns vertical mouse
 * strokes into output pickups while the player is focused on it. On the host, or offline,
 * OnFixedUpdate does one of two things each tick. If the bound input is still present, it pins it
 * to the slot. If the input is gone or has been picked up, it clears the processing state and
 * binds the nearest matching ground pickup or carryable that no other sawmill holds. A player
 * holding a matching carryable can deposit it through Interact; on a client this goes through a
 * host RPC. Once InputReadySynced is set, focus updates count direction reversals of the mouse,
 * and each completed batch of strokes asks the host for one output, which uses up part of the
 * input.
 */
using System;
using System.Text.Json.Nodes;
using Sandbox;

/// <summary>
/// Scierie sur wagon — entrée <code style="color: #DCDCDC; background-color: #111111; padding: 4px;">log</code> / <code style="color: #DCDCDC; background-color: #111111; padding: 4px;">plank</code> via <span style="color: #4EC9B0;">WorldPickup</span> au sol ou <span style="color: #4EC9B0;">CarryableProp</span>
/// avec <span style="color: #4EC9B0;">CarryableProp</span>.<span style="color: #DCDCDC;">ResourceKind</span>, puis focus + sciage.
/// </summary>
[Title("Sawmill Buildable"), Description("Scierie sur wagon — entrée <code style=\"color: #DCDCDC; background-color: #111111; padding: 4px;\">log</code> / <code style=\"color: #DCDCDC; background-color: #111111; padding: 4px;\">plank</code> via <span style=\"color: #4EC9B0;\">WorldPickup</span> au sol ou <span style=\"color: #4EC9B0;\">CarryableProp</span> avec <span style=\"color: #4EC9B0;\">CarryableProp</span>.<span style=\"color: #DCDCDC;\">ResourceKind</span>, puis focus + sciage.")]
public sealed class SawmillBuildable : InteractableFocused
{
    /// <summary>
    /// Input ids are compared case-insensitively, and CanonicalResource maps any id other than
    /// "plank" to "log".
    /// </summary>
    const string ResourceLog = "log";
    const string ResourcePlank = "plank";

    /// <summary>
    /// Compared as a squared distance from the input slot's world position; for example 115 becomes
    /// 13225.
    /// </summary>
    [Property, Range(8, 200), DefaultValue(115f)] public float InputPickupRadius { get; set; } = 115;
    /// <summary>
    /// Both slot offsets are local to this object and are converted with PointToWorld on every use,
    /// so they follow the mill when it moves.
    /// </summary>
    [Property] public Vector3 InputSlotLocal { get; set; } = new Vector3(-25, 0, 0);
    [Property] public Vector3 OutputSlotLocal { get; set; } = new Vector3(25, 0, 0);
    /// <summary>
    /// Number of reciprocations per output item, where one reciprocation is two counted direction
    /// reversals.
    /// </summary>
    [Property, Range(2, 40), DefaultValue(8)] public int StrokesPerOutput { get; set; } = 8;
    /// <summary>
    /// The per-frame vertical mouse delta must exceed this to count as up or down; a smaller delta
    /// gives direction 0 and never changes _sawDir.
    /// </summary>
    [Property, DefaultValue(0.5f)] public float StrokeDirThresholdPixels { get; set; } = 0.5f;
    /// <summary>
    /// Mouse travel that must build up before a reversal counts as a half-stroke.
    /// </summary>
    [Property, DefaultValue(12f)] public float StrokeAccumulatorThresholdPixels { get; set; } = 12f;
    /// <summary>
    /// Maximum distance from the player to the mill for deposit and produce requests checked on the
    /// host.
    /// </summary>
    [Property, Range(80, 800), DefaultValue(480f)] public float InteractProduceMaxDistance { get; set; } = 480;

    /// <summary>
    /// Only host or offline code writes this; clients read it for the label, for CanInteract and
    /// for gating strokes in OnFocusUpdate.
    /// </summary>
    [Sync( SyncFlags.FromHost )]
    public bool InputReadySynced { get; set; }

    /// <summary>
    /// Reciprocations completed toward the next output; reset on focus enter and exit, on bind, and
    /// after each output request.
    /// </summary>
    int _recipSteps;
    public int CurrentStrokes => _recipSteps;
    /// <summary>
    /// Last non-zero stroke direction, +1 or -1, or 0 after a reset, so the first movement from
    /// rest never counts.
    /// </summary>
    int _sawDir;
    float _motionAccumPx;
    /// <summary>
    /// Counts valid reversals; two of them make one reciprocation.
    /// </summary>
    int _halfStrokesTowardRecipro;
    WorldPickup _boundWorldPickup;
    CarryableProp _boundCarry;
    /// <summary>
    /// Cached rigidbody of the bound input, reused by snapping and ejecting.
    /// </summary>
    Rigidbody _bindInputRb;

    /// <summary>
    /// Canonical id of the bound input, "log" or "plank", or null when nothing is bound.
    /// </summary>
    string _processingResourceId;
    /// <summary>
    /// Outputs left from the current unit of input: 3 for a log, 8 for a plank.
    /// </summary>
    int _outputsRemaining;

    /// <summary>
    /// Unlike the check in OnFixedUpdate, this still counts a carryable as bound while someone is
    /// carrying it.
    /// </summary>
    bool HasBoundInput =>
        (_boundWorldPickup != null && _boundWorldPickup.IsValid) ||
        (_boundCarry != null && _boundCarry.IsValid);

    protected override void OnStart()
    {
        base.OnStart();
        // With no focus point assigned, one is created as a child of this object at the local
        // offset (0, -90, 140).
        if (CameraFocusPoint is null || !CameraFocusPoint.IsValid)
        {
            var focus = new GameObject(true, "CameraFocus_Auto");
            focus.Parent = GameObject;
            focus.LocalPosition = new Vector3(0, -90, 140);
            CameraFocusPoint = focus;
        }
        FreezePlayerMovement = false;
    }

    /// <summary>
    /// Only references are dropped here; the bound object itself is neither released nor destroyed.
    /// </summary>
    protected override void OnDestroy()
    {
        _boundWorldPickup = null;
        _boundCarry = null;
        _bindInputRb = null;
        base.OnDestroy();
    }

    public override string InteractLabel => InputReadySynced ? "Scier" : "Déposer ici";

    /// <summary>
    /// Interaction is allowed when an input is ready for sawing or when the interactor holds a
    /// carryable that can be deposited.
    /// </summary>
    public override bool CanInteract(GameObject interactor)
    {
        if (!base.CanInteract(interactor))
            return false;
        var pid = interactor.Components.Get<PlayerController>(FindMode.EnabledInSelfAndDescendants);
        var held = pid?.CarriedProp;
        return InputReadySynced || OffersDepositSlotForHeld(held);
    }

    public override void Interact(GameObject interactor)
    {
        var pc = interactor.Components.Get<PlayerController>(FindMode.EnabledInSelfAndDescendants);
        var held = pc?.CarriedProp;

        // Depositing takes priority over sawing whenever the held item matches and the slot is
        // empty.
        if (OffersDepositSlotForHeld(held))
        {
            // Clients do not change binding state themselves; the host finds the caller's player
            // and held prop again.
            if (Networking.IsActive && !Networking.IsHost)
            {
                RpcHostDepositHeldCarryable();
                return;
            }

            HostDepositHeld(pc);
            return;
        }

        if (!InputReadySynced)
            return;

        // The base interaction is reached only once the host reports a bound, ready input.
        base.Interact(interactor);
    }

    /// <summary>True si le joueur peut déposer cet objet depuis les mains (entrée libre).</summary>
    [Description( "True si le joueur peut déposer cet objet depuis les mains (entrée libre)." )]
    public bool OffersDepositSlotForHeld(CarryableProp held)
    {
        // The held prop must be enabled, currently carried and of kind "log" or "plank" after
        // trimming, and the slot must be empty; for example " Plank " passes.
        if (held == null || !held.Enabled)
            return false;
        if (!held.IsBeingCarried)
            return false;
        if (HasBoundInput)
            return false;
        var k = (held.ResourceKind ?? "").Trim();
        return !string.IsNullOrWhiteSpace(k) && MatchesInputResource(k);
    }

    /// <summary>Objet physique au sol, pas encore en portage.</summary>
    [Description( "Objet physique au sol, pas encore en portage." )]
    static bool CanAutoBindGroundCarryable(CarryableProp cp)
    {
        // Counterpart used for auto-binding: the prop must be lying free, not carried.
        if (cp == null || !cp.Enabled || cp.IsBeingCarried)
            return false;
        var k = (cp.ResourceKind ?? "").Trim();
        return !string.IsNullOrWhiteSpace(k) && MatchesInputResource(k);
    }

    /// <summary>
    /// Other sawmills call this through MillElsewhereClaims so that one object is not bound by two
    /// mills.
    /// </summary>
    internal bool UsesBoundInput(GameObject pickupGo)
    {
        if (_boundWorldPickup != null && _boundWorldPickup.IsValid && _boundWorldPickup.GameObject == pickupGo)
            return true;
        return _boundCarry != null && _boundCarry.IsValid && _boundCarry.GameObject == pickupGo;
    }

    protected override void OnFixedUpdate()
    {
        base.OnFixedUpdate();
        if (!GameNetworkAuthority.IsOfflineOrHost)
            return;

        // The input counts as missing when the world pickup is invalid and the carryable is
        // invalid or being carried, so picking up a bound prop releases it on the next tick.
        var boundInputMissing =
            !(_boundWorldPickup != null && _boundWorldPickup.IsValid) &&
            !(_boundCarry != null && _boundCarry.IsValid && !_boundCarry.IsBeingCarried);

        if (boundInputMissing)
        {
            _boundWorldPickup = null;
            _boundCarry = null;
            _processingResourceId = null;
            _outputsRemaining = 0;
            _bindInputRb = null;
            // A new input may bind in the same tick; if none is found, the fields stay cleared.
            TryBindNearestInputSource();
        }
        else
            SnapBoundInputToSlot();

        // Recomputed every tick so the synced flag follows the binding, including after
        // ClearDepletedInput.
        InputReadySynced = !string.IsNullOrEmpty(_processingResourceId) && HasBoundInput;
    }

    /// <summary>
    /// Each tick this zeroes velocities, disables motion and gravity, and then places the object at
    /// the slot with the mill's rotation so it follows the mill.
    /// </summary>
    void SnapBoundInputToSlot()
    {
        var go = BoundInputGameObject;
        if (go is null || !go.IsValid)
            return;

        var worldPos = WorldTransform.PointToWorld(InputSlotLocal);

        // The ??= caches the lookup; a null result is looked up again on the next call.
        var rb = _bindInputRb ??= go.Components.Get<Rigidbody>();
        if (rb != null && rb.IsValid)
        {
            rb.Velocity = Vector3.Zero;
            rb.AngularVelocity = Vector3.Zero;
            rb.MotionEnabled = false;
            rb.Gravity = false;
        }

        go.WorldPosition = worldPos;
        go.WorldRotation = GameObject.WorldRotation;
    }

    /// <summary>
    /// The world pickup is checked first; binding one kind clears the other, so normally only one
    /// is set.
    /// </summary>
    GameObject BoundInputGameObject
    {
        get
        {
            if (_boundWorldPickup != null && _boundWorldPickup.IsValid)
                return _boundWorldPickup.GameObject;
            return _boundCarry != null && _boundCarry.IsValid ? _boundCarry.GameObject : null;
        }
    }

    /// <summary>
    /// Two separate scans both start at maxSq, so only candidates inside the radius can win.
    /// </summary>
    void TryBindNearestInputSource()
    {
        var slotW = WorldTransform.PointToWorld(InputSlotLocal);
        var maxSq = InputPickupRadius * InputPickupRadius;

        WorldPickup bestWg = null;
        float bestWgSq = maxSq;
        foreach (var wg in Scene.GetAllComponents<WorldPickup>())
        {
            // Proxies, non-resource kinds, empty stacks and ids other than log or plank are
            // skipped.
            if (wg == null || !wg.IsValid || wg.IsProxy || wg.Kind != ItemGroundKind.Resource || wg.ResourceCount <= 0)
                continue;
            if (!MatchesInputResource((wg.ResourceId ?? "").Trim()))
                continue;
            var d = wg.WorldPosition - slotW;
            var dsq = d.LengthSquared;
            // The distance test runs before MillElsewhereClaims, so the scan of other mills runs
            // only for a closer candidate. Since the test uses >, a later candidate at an equal
            // distance replaces the earlier one.
            if (dsq > bestWgSq)
                continue;
            if (MillElsewhereClaims(wg.GameObject))
                continue;
            bestWg = wg;
            bestWgSq = dsq;
        }

        CarryableProp bestCp = null;
        float bestCpSq = maxSq;
        foreach (var cp in Scene.GetAllComponents<CarryableProp>())
        {
            if (cp == null || !cp.IsValid || cp.IsProxy)
                continue;
            if (!CanAutoBindGroundCarryable(cp))
                continue;
            var d = cp.WorldPosition - slotW;
            var dsq = d.LengthSquared;
            if (dsq > bestCpSq)
                continue;
            if (MillElsewhereClaims(cp.GameObject))
                continue;
            bestCp = cp;
            bestCpSq = dsq;
        }

        // World pickups win ties; with both candidates at distance 50, the world pickup is bound.
        if (bestWg != null && (bestCp == null || bestWgSq <= bestCpSq))
        {
            BindWorldPickup(bestWg);
            return;
        }

        if (bestCp != null)
            BindCarryableProp(bestCp);
    }

    void BindWorldPickup(WorldPickup pu)
    {
        _bindInputRb = pu.Components.Get<Rigidbody>();
        if (_bindInputRb != null)
        {
            _bindInputRb.MotionEnabled = false;
            _bindInputRb.Velocity = Vector3.Zero;
            _bindInputRb.AngularVelocity = Vector3.Zero;
            _bindInputRb.Gravity = false;
        }

        _boundWorldPickup = pu;
        _boundCarry = null;
        _processingResourceId = CanonicalResource(pu.ResourceId);
        // Because CanonicalResource turns unknown or empty ids into "log", anything other than
        // "plank" yields 3 outputs.
        _outputsRemaining = _processingResourceId == ResourceLog ? 3 : 8;
        ResetSawCounters();
    }

    void BindCarryableProp(CarryableProp cp)
    {
        _bindInputRb = cp.Components.Get<Rigidbody>();
        if (_bindInputRb != null)
        {
            _bindInputRb.MotionEnabled = false;
            _bindInputRb.Velocity = Vector3.Zero;
            _bindInputRb.AngularVelocity = Vector3.Zero;
            _bindInputRb.Gravity = false;
        }

        _boundCarry = cp;
        _boundWorldPickup = null;
        _processingResourceId = CanonicalResource(cp.ResourceKind);
        _outputsRemaining = _processingResourceId == ResourceLog ? 3 : 8;
        ResetSawCounters();
    }

    /// <summary>
    /// Every condition is checked again on the host: authority, the held item, the deposit rule and
    /// the distance.
    /// </summary>
    void HostDepositHeld(PlayerController pc)
    {
        if (!GameNetworkAuthority.IsOfflineOrHost)
            return;

        var held = pc?.CarriedProp;
        if (held == null || !held.IsValid)
            return;
        if (!OffersDepositSlotForHeld(held))
            return;

        if ((pc.WorldPosition - GameObject.WorldPosition).Length > InteractProduceMaxDistance)
            return;

        // Carrying stops before binding because OnFixedUpdate treats a bound carryable that is
        // still carried as missing and clears it.
        pc.StopCarry();
        BindCarryableProp(held);
        SnapBoundInputToSlot();
        // The flag is set at once instead of waiting for the next fixed update.
        InputReadySynced = HasBoundInput && !string.IsNullOrWhiteSpace(_processingResourceId);
    }

    /// <summary>
    /// The player comes from Rpc.Caller rather than an argument, and the distance is checked both
    /// here and inside HostDepositHeld.
    /// </summary>
    [Rpc.Host]
    void RpcHostDepositHeldCarryable()
    {
        if (!Networking.IsHost)
            return;

        var caller = Rpc.Caller;
        if (caller is null)
            return;

        var pc = ScenePlayerRegistry.FindByOwner(GameObject.Scene, caller);
        if (pc is null)
            return;

        if ((pc.WorldPosition - GameObject.WorldPosition).Length > InteractProduceMaxDistance)
            return;

        HostDepositHeld(pc);
    }

    static bool MatchesInputResource(string id)
        => string.Equals(id, ResourceLog, System.StringComparison.OrdinalIgnoreCase)
           || string.Equals(id, ResourcePlank, System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Null or blank gives "log"; "PLANK " gives "plank"; "oak" gives "log".
    /// </summary>
    static string CanonicalResource(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
            return ResourceLog;
        return string.Equals(id.Trim(), ResourcePlank, System.StringComparison.OrdinalIgnoreCase)
            ? ResourcePlank
            : ResourceLog;
    }

    /// <summary>
    /// Scans every sawmill in the scene for each candidate that passes the distance test.
    /// </summary>
    bool MillElsewhereClaims(GameObject pickupGo)
    {
        foreach (var other in Scene.GetAllComponents<SawmillBuildable>())
        {
            if (other == this || !other.IsValid)
                continue;
            if (other.UsesBoundInput(pickupGo))
                return true;
        }
        return false;
    }

    void ResetSawCounters()
    {
        _recipSteps = 0;
        _sawDir = 0;
        _motionAccumPx = 0;
        _halfStrokesTowardRecipro = 0;
    }

    public override void OnFocusEnter(GameObject player)
    {
        base.OnFocusEnter(player);
        ResetSawCounters();
    }

    public override void OnFocusExit(GameObject player)
    {
        base.OnFocusExit(player);
        ResetSawCounters();
    }

    /// <summary>
    /// Example with thresholds 0.5 and 12: moving down at dy=-3 for five frames builds 15 px, then
    /// dy=+2 reverses with _sawDir non-zero and 15 ≥ 12, giving one half-stroke. Another reversal
    /// after at least 12 px gives a reciprocation, so with StrokesPerOutput 8 it takes 16 such
    /// reversals per output. A reversal with too little travel still changes direction but keeps
    /// the accumulated pixels.
    /// </summary>
    public override void OnFocusUpdate(GameObject player)
    {
        if (!InputReadySynced)
            return;

        var dy = Mouse.Delta.y;
        int newDir;
        if (dy > StrokeDirThresholdPixels)
            newDir = 1;
        else if (dy < -StrokeDirThresholdPixels)
            newDir = -1;
        else
            newDir = 0;

        if (newDir != 0 && newDir != _sawDir)
        {
            const int requiredDirectionToggles = 2;

            if (_sawDir != 0 && _motionAccumPx >= StrokeAccumulatorThresholdPixels)
            {
                _halfStrokesTowardRecipro++;
                if (_halfStrokesTowardRecipro >= requiredDirectionToggles)
                {
                    _halfStrokesTowardRecipro = 0;
                    _recipSteps++;

                    // The local count resets before the host result is known, so a rejected
                    // request still uses up the strokes.
                    if (_recipSteps >= StrokesPerOutput)
                    {
                        _recipSteps = 0;
                        // Clients ask the host through the RPC; the host or an offline game
                        // produces directly.
                        if (Networking.IsActive && !Networking.IsHost)
                            RpcHostProduceOutput();
                        else if (!Networking.IsActive || Networking.IsHost)
                            TryProduceOnAuthority();
                    }
                }

                _motionAccumPx = 0;
            }

            _sawDir = newDir;
        }

        // The reversal frame's own travel is added after the reset, so it counts toward the next
        // half-stroke.
        _motionAccumPx += MathF.Abs(dy);
    }

    void TryProduceOnAuthority()
    {
        if (!GameNetworkAuthority.IsOfflineOrHost)
            return;
        if (!HasBoundInput || string.IsNullOrWhiteSpace(_processingResourceId))
            return;

        // Plank input yields "stick"; log input yields a plank.
        var outResId = _processingResourceId == ResourcePlank ? "stick" : ResourcePlank;

        var outW = WorldTransform.PointToWorld(OutputSlotLocal);

        if (string.Equals(outResId, ResourcePlank, System.StringComparison.OrdinalIgnoreCase))
        {
            // A plank first tries the carryable prefab and falls back to a plank world pickup when
            // the spawn returns null.
            if (WorldPickupSpawner.SpawnCarryablePrefabAt(Scene, outW, Rotation.Identity, PlankCarryPrefabPath) is null)
            {
                var invAlt = InventoryItem.FromResource(ResourcePlank, 1);
                WorldPickupSpawner.SpawnAt(
                    Scene,
                    outW,
                    Rotation.Identity,
                    invAlt,
                    new Vector3?(Vector3.Zero),
                    new Vector3?(Vector3.Zero));
            }
        }
        else
        {
            var inv = InventoryItem.FromResource(outResId, 1);
            WorldPickupSpawner.SpawnAt(
                Scene,
                outW,
                Rotation.Identity,
                inv,
                new Vector3?(Vector3.Zero),
                new Vector3?(Vector3.Zero));
        }

        // Example: a log world pickup with ResourceCount 2 drops to 1 after 3 outputs and refills
        // to 3; after 3 more the count is not above 1, so the object is destroyed. A carryable is
        // destroyed after its 3 or 8 outputs.
        _outputsRemaining--;
        if (_outputsRemaining <= 0 && _boundWorldPickup != null && _boundWorldPickup.IsValid && _boundWorldPickup.ResourceCount > 1)
        {
            _boundWorldPickup.ResourceCount--;
            _boundWorldPickup.HostRefreshResourceVisual();
            _outputsRemaining = _processingResourceId == ResourceLog ? 3 : 8;
        }
        else if (_outputsRemaining <= 0)
            ClearDepletedInput();
    }

    /// <summary>
    /// Destroys the input object and clears all state; InputReadySynced turns false on the next
    /// fixed update.
    /// </summary>
    void ClearDepletedInput()
    {
        var go = BoundInputGameObject;
        if (go is not null && go.IsValid)
            go.Destroy();

        _boundWorldPickup = null;
        _boundCarry = null;
        _bindInputRb = null;
        _processingResourceId = null;
        _outputsRemaining = 0;
        ResetSawCounters();
    }

    /// <summary>
    /// Same caller lookup and distance check as the deposit RPC, so requests from players out of
    /// range are dropped.
    /// </summary>
    [Rpc.Host]
    void RpcHostProduceOutput()
    {
        if (!Networking.IsHost)
            return;

        var caller = Rpc.Caller;
        if (caller is null)
            return;

        var pc = ScenePlayerRegistry.FindByOwner(GameObject.Scene, caller);
        if (pc is null)
            return;

        if ((pc.WorldPosition - GameObject.WorldPosition).Length > InteractProduceMaxDistance)
            return;

        TryProduceOnAuthority();
    }

    /// <summary>Host : relâche l'entrée absorbée (bûche/planche) vers le monde, sans la détruire.</summary>
    [Description("Host : relâche l'entrée absorbée (bûche/planche) vers le monde, sans la détruire.")]
    public void HostEjectBoundInputForDestruction(Vector3 slotWorld)
    {
        if (!GameNetworkAuthority.IsOfflineOrHost)
            return;

        var go = BoundInputGameObject;
        // With no valid object bound, only the state is reset.
        if (go is null || !go.IsValid)
        {
            _boundWorldPickup = null;
            _boundCarry = null;
            _bindInputRb = null;
            _processingResourceId = null;
            _outputsRemaining = 0;
            InputReadySynced = false;
            ResetSawCounters();
            return;
        }

        var rb = _bindInputRb ??= go.Components.Get<Rigidbody>();
        if (rb != null && rb.IsValid)
        {
            rb.MotionEnabled = true;
            rb.Gravity = true;
            var fwd = GameObject.WorldRotation.Forward;
            var fwd2 = fwd.WithZ(0);
            // When the mill faces almost straight up or down, the flattened forward is near zero
            // (squared length under 1e-4), so Vector3.Forward is used.
            var kick = fwd2.LengthSquared < 1e-4f ? Vector3.Forward : fwd2.Normal;
            rb.Velocity = kick * 135f + Vector3.Up * 90f + new Vector3(
                (Random.Shared.NextSingle() * 2f - 1f) * 45f,
                (Random.Shared.NextSingle() * 2f - 1f) * 45f,
                Random.Shared.NextSingle() * 28f);
            rb.AngularVelocity = new Vector3(
                (Random.Shared.NextSingle() * 2f - 1f) * 2.5f,
                (Random.Shared.NextSingle() * 2f - 1f) * 2.5f,
                (Random.Shared.NextSingle() * 2f - 1f) * 2f);
        }

        _boundWorldPickup = null;
        _boundCarry = null;
        _bindInputRb = null;
        _processingResourceId = null;
        _outputsRemaining = 0;
        InputReadySynced = false;
        ResetSawCounters();
    }

    /// <summary>Sortie « planche » portée (<span style="color: #4EC9B0;">CarryableProp</span>).</summary>
    [Property, DefaultValue("prefabs/world/plank_carry.prefab"), Description("Sortie « planche » portée (<span style=\"color: #4EC9B0;\">CarryableProp</span>).")]
    public string PlankCarryPrefabPath { get; set; } = "prefabs/world/plank_carry.prefab";
}
