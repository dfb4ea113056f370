using System;
using System.Linq;
using Sandbox;

/// <summary>
/// Custom wheel-suspension vehicle physics. Each <see cref="VehicleWheel"/> child
/// runs a downward raycast; this component applies spring+damper suspension
/// forces, tire-model friction (lateral circle, longitudinal drive/brake/roll
/// from ±1 inputs), body damping, and steering yaw assist. The host simulates
/// inputs and replicates pose and velocities. The local driver runs a kinematic
/// prediction path; other proxies extrapolate from the latest snapshot.
/// </summary>
public sealed partial class BaseVehicle : Component, IScenePhysicsEvents
{
    // =====================================================================
    // NETWORK-SYNCED STATE
    // =====================================================================

    /// <summary>
    /// When true, a bot AI drives the vehicle by calling <see cref="SetDriveInputs"/> on the host.
    /// </summary>
    [Property, Description("When true, a bot AI component drives the vehicle instead of a player. Stub : <see cref=\"VehicleBotDriver\"/> appelle <see cref=\"BaseVehicle.SetDriveInputs\"/> sur le host.")]
    public bool IsBotDriven { get; set; }

    // =====================================================================
    // VEHICLE PROPERTIES
    // =====================================================================

    /// <summary>Which local axis of the vehicle GameObject points forward.</summary>
    [Property, DefaultValue(VehicleForwardAxis.Left), Description("Which local axis points \"forward\" on this vehicle's 3D model. The bus model runs along its local Y axis so use <see cref=\"VehicleForwardAxis.Left\"/>.")]
    public VehicleForwardAxis ForwardAxis { get; set; } = VehicleForwardAxis.Left;

    /// <summary>Total longitudinal drive force (N) split across drive-enabled wheels. Should stay within friction budget.</summary>
    [Property, DefaultValue(320000f), Description(
        "Total maximum drive force requested at the contact patches (N), split evenly across <see cref=\"VehicleWheel\"/>.<see cref=\"VehicleWheel.IsDriveWheel\"/> wheels. " +
        "Actual slip is limited by tire friction.")]
    public float MaxDriveForce { get; set; } = 320000f;

    /// <summary>Hard cap: if forward dot product exceeds this, remove excess along-forward velocity.</summary>
    [Property, DefaultValue(400f), Description("Hard cap on forward speed along vehicle forward (units/s). 0 = disabled.")]
    public float MaxSpeed { get; set; } = 400f;

    /// <summary>Linear damping (Rigidbody) used while throttle is applied.</summary>
    [Property, Range(0f, 10f), DefaultValue(0.35f), Description("Linear damping while throttle is applied (air / misc drag).")]
    public float DriveDamping { get; set; } = 0.35f;

    /// <summary>Linear damping when no throttle is applied (lets rolling resistance dominate).</summary>
    [Property, Range(0f, 10f), DefaultValue(0.35f), Description("Linear damping when coasting (small; most coasting comes from tire longitudinal forces).")]
    public float CoastDamping { get; set; } = 0.35f;

    /// <summary>Peak tire friction (Coulomb μ): combined lateral + longitudinal grip at each contact.</summary>
    [Property, Range(0.1f, 2.5f), DefaultValue(0.95f),
     Description("Coulomb friction coefficient μ at each wheel (combined lateral + longitudinal cap).")]
    public float TireFriction { get; set; } = 0.95f;

    /// <summary>Floor for the normal load used by tire friction when the spring is barely compressed. 0 = automatic.</summary>
    [Property, DefaultValue(0f),
     Description("Minimum normal load (N) for tire friction when the spring gives almost no compression. 0 = auto: roughly (mass × 50) / wheel count — stops μ×Fn from collapsing to near zero.")]
    public float MinNormalLoadPerWheel { get; set; }

    /// <summary>Lateral compliance: kP term in F = −kp·v_lat + braquage (N per unit side speed at patch).</summary>
    [Property, Range(100f, 50000f), DefaultValue(9000f),
     Description("Lateral “stiffness”: force opposing lateral slip velocity (N per unit speed at patch).")]
    public float WheelGripStrength { get; set; } = 9000f;

    /// <summary>Steering wheels: extra lateral compliance (cornering / handling).</summary>
    [Property, Range(1f, 2.5f), DefaultValue(1.35f),
     Description("Extra lateral grip multiplier on <see cref=\"VehicleWheel\"/>.<see cref=\"VehicleWheel.IsSteeringWheel\"/> wheels (helps rotation).")]
    public float SteeringWheelGripMultiplier { get; set; } = 1.35f;

    /// <summary>Raises effective μ when steering magnitude is high (friction circle stays open under throttle in corners).</summary>
    [Property, Range(0f, 0.5f), DefaultValue(0.18f),
     Description("Scales friction limit up when steering (0 = off). Makes turning under “throttle” less washed out.")]
    public float SteerFrictionBonus { get; set; } = 0.18f;

    /// <summary>Extra effective μ when |steer| and |throttle| are both active — wider usable circle in corners and less sliding off the road.</summary>
    [Property, Range(0f, 0.45f), DefaultValue(0.14f),
     Description("Extra friction when both steer and throttle are applied (widens circle in corners).")]
    public float AccelSteerGripBonus { get; set; } = 0.14f;

    /// <summary>Lateral force toward braquage direction scales with |steer| and patch speed (not only sliding).</summary>
    [Property, Range(0f, 0.55f), DefaultValue(0.32f),
     Description("On steering wheels: lateral force from braquage (μ-like), so you turn before big v_lat builds up.")]
    public float SteerInducedCornering { get; set; } = 0.32f;

    /// <summary>Drive wheels: when |steer|·|throttle| are both large, multiply drive (and throttle braking) by this so friction stays for turning.</summary>
    [Property, Range(0.15f, 1f), DefaultValue(0.52f),
     Description("On drive wheels: keep this fraction of motor force at full steer + full throttle (0.5 ≈ half). Frees friction for turning when accelerating in a bend.")]
    public float SteeringPowerWhileTurning { get; set; } = 0.52f;

    /// <summary>Opposes slide + gentle “coast braking” on drive wheels when throttle is ~0.</summary>
    [Property, Range(0f, 0.05f), DefaultValue(0.012f),
     Description("Dimensionless rolling resistance: longitudinal force magnitude ≈ coeff × normal load.")]
    public float RollingResistanceCoefficient { get; set; } = 0.012f;

    /// <summary>Longitudinal grip per unit of wheel patch speed when throttle ≈ 0 (engine / transmission).</summary>
    [Property, Range(0f, 50000f), DefaultValue(4500f),
     Description("On drive wheels when |throttle| is near zero, extra longitudinal braking proportional to forward patch speed (engine / brake feel). N·s/unit speed scale.")]
    public float CoastLongitudinalGrip { get; set; } = 4500f;

    /// <summary>Radians — steering angle at full steer.</summary>
    [Property, Range(0.05f, 1.45f), DefaultValue(0.85f),
     Description("Maximum steer angle (radians) for <see cref=\"VehicleWheel\"/>.<see cref=\"VehicleWheel.IsSteeringWheel\"/> wheels (~1.22 rad ≈ 70°).")]
    public float MaxSteerAngle { get; set; } = 0.85f;

    /// <summary>Low-speed yaw assist blend (0 = off). Supports big rigs where pure Ackermann geometry yields almost no turn at low v.</summary>
    [Property, Range(0f, 1f), DefaultValue(0.38f),
     Description("Blends in arcade yaw rate at low speed so long wheelbases still turn when geometry alone is weak. 0 = pure wheel steering + tire forces.")]
    public float LowSpeedYawAssist { get; set; } = 0.38f;

    /// <summary>Attenuates yaw assist mechanically when throttle is applied (so the bus doesn’t pivot on itself like a tank while accelerating in a turn). 0 = jamais atténué, 1 = atténué à fond throttle.</summary>
    [Property, Range(0f, 1f), DefaultValue(0.55f),
     Description("Reduces yaw assist while throttle is applied (0 = no reduction, 1 = full suppression at full throttle). Avoids the bus pivoting on itself like a tank when accelerating in a turn.")]
    public float YawAssistThrottleSuppression { get; set; } = 0.55f;

    /// <summary>Target yaw speed (rad/s) for assist at full steer.</summary>
    [Property, Range(0.1f, 6f), DefaultValue(1.35f),
     Description("Target yaw rate (rad/s) used only for low-speed assist when <see cref=\"BaseVehicle.LowSpeedYawAssist\"/> &gt; 0.")]
    public float MaxSteerAssistAngularVelocity { get; set; } = 1.35f;

    /// <summary>Half the assist strength at this speed (higher = assist stays until faster).</summary>
    [Property, DefaultValue(240f), Description("Speed (units/s) at which yaw assist is halved (higher = assist stays longer).")]
    public float SteerSpeedFalloff { get; set; } = 240f;

    /// <summary>Plancher du facteur d’assist virage à haute vitesse (empêche l’assist de s’effacer à fond, sinon impossible de tourner sans ralentir).</summary>
    [Property, Range(0f, 1f), DefaultValue(0.38f),
     Description("Minimum fraction of yaw assist kept at high speed (0 = ancien comportement, 1 = plein partout). Évite de devoir rouler à 2 km/h pour tourner.")]
    public float YawAssistSpeedFloor { get; set; } = 0.38f;

    /// <summary>Vitesse horizontale à laquelle le bonus de lacet haute vitesse atteint son plein effet.</summary>
    [Property, DefaultValue(200f),
     Description("À cette vitesse horizontale, <see cref=\"BaseVehicle.HighSpeedYawExtra\"/> atteint son plein effet.")]
    public float SpeedForFullSteerAssist { get; set; } = 200f;

    /// <summary>Au-delà, une consigne de lacet plus haute aide le châssis (ex. 42 % en plus à 200 u/s avec |steer| max).</summary>
    [Property, Range(0f, 1.5f), DefaultValue(0.42f),
     Description("Multiplie la cible de lacet d’assist quand la vitesse augmente (virage à l’autoroute).")]
    public float HighSpeedYawExtra { get; set; } = 0.42f;

    /// <summary>Plus grip latéral sur les roues directrices quand ça roule vite et que le joueur braque (moins de power under).</summary>
    [Property, Range(0f, 2f), DefaultValue(0.75f),
     Description("Lateral grip × (1 + this × steer × speedBlend) sur les roues directrices.")]
    public float SpeedSteerLateralBoost { get; set; } = 0.75f;

    /// <summary>Multiplie la force de braquage induite avec la vitesse.</summary>
    [Property, Range(0f, 2f), DefaultValue(1f),
     Description("Multiplie <see cref=\"BaseVehicle.SteerInducedCornering\"/> avec la vitesse (poussée avant en virage rapide).")]
    public float SpeedSteerInducedBoost { get; set; } = 1f;

    /// <summary>Réduit la perte de μ quand fatigue / μ haute vitesse est plafonnée (empêche “roue libre” en virage rapide).</summary>
    [Property, Range(0f, 0.6f), DefaultValue(0.28f),
     Description("μ effectif × (1 + this × steer × speedBlend) pour débloquer le virage à vitesse.")]
    public float HighSpeedSteerFrictionBoost { get; set; } = 0.28f;

    /// <summary>How fast the yaw rate lerps toward steering assist targets.</summary>
    [Property, Range(1f, 20f), DefaultValue(6f), Description("Lerp sharpness toward assist yaw target.")]
    public float SteerSmoothness { get; set; } = 6f;

    /// <summary>
    /// After physics, apply horizontal + angular "sand" when the host doesn't want the body moving.
    /// Stops taps from feet / capsules / ramps from yawing & sliding the tyres into stupid collision response.
    /// </summary>
    [Property, DefaultValue(true), Description("Après l’étape physique, amortit vitesse horizontale et rotation quand il n’y a pas d’entrées conducteur et que le véhicule est déjà quasi à l’arrêt — évite que joueurs et NPCs déplacent le corps comme un carton.")]
    public bool ResistCharacterShove { get; set; } = true;

    [Property, Range(1f, 16f), DefaultValue(2), Description("Nombre minimum de roues au sol pour considérer le véhicule “planté” au sol.")]
    public int AntiShoveMinGroundedWheels { get; set; } = 2;

    [Property, Range(5f, 200f), DefaultValue(48f), Description("Vitesse horizontale en dessous de laquelle l’amorti s’applique (u/s). Au-dessus, on laisse rouler / glisser.")]
    public float AntiShoveMaxHorizSpeed { get; set; } = 48f;

    [Property, Range(0f, 50f), DefaultValue(14f), Description("Amortissement exponentiel horizontal (par seconde) quand les conditions sont remplies.")]
    public float AntiShoveHorizontalDump { get; set; } = 14f;

    [Property, Range(0f, 30f), DefaultValue(10f), Description("Amortissement de la vitesse angulaire (rad/s efficace) pour limiter la rotation par collisions.")]
    public float AntiShoveAngularDump { get; set; } = 10f;

    private const float AntiShoveSteerDeadzone = 0.11f;

    public System.Action<GameObject> OnPassengerEntered;
    public System.Action<GameObject> OnPassengerExited;

    // ---- replicated values (set on server, read on all clients) ----
    [Sync(SyncFlags.Query)] public Vector3 NetworkPosition { set; get; }
    [Sync(SyncFlags.Query)] public Rotation NetworkRotation { set; get; }
    [Sync(SyncFlags.Query)] public Vector3 NetworkVelocity { set; get; }
    [Sync(SyncFlags.Query)] public Vector3 NetworkAngularVelocity { set; get; }

    // =====================================================================
    // PRIVATE FIELDS
    // =====================================================================

    private Rigidbody _rb;
    private VehicleWheel[] _wheels;
    private int _driveWheelCount;
    private int _steeringWheelCount;

    // ---- snapshot extrapolation for proxies ----
    private Vector3 _lastPos;
    private Rotation _lastRot;
    private Vector3 _lastVel;
    private Vector3 _lastAngVel;
    private TimeSince _lastSnapshotTime;

    private const float MaxExtrapolationTime = 0.15f;

    // ---- kinematic prediction state (client-side, own vehicle only) ----
    private bool _wasPredicting;
    private Vector3 _predictedPosition;
    private Rotation _predictedRotation;
    private Vector3 _predictedVelocity;
    private Vector3 _predictedAngularVelocity;
    private bool _kinematicPredictionInitialized;

    private const float ThrottleDeadzone = 0.052f;
    private const float MinPatchSpeed = 0.08f;

    /// <summary>When true, periodically logs steering, yaw and speeds (host / prediction).</summary>
    [Property, Description("Log périodique (host / prédiction) : braquage, lacet, vitesses. Désactiver après debug.")]
    public bool LogSteeringPhysics { get; set; }

    private const float RadToDeg = 57.295776f;
    private const float SteeringDebugInterval = 0.22f;

    /// <summary>Forward/backward throttle in the range -1..1.</summary>
    [Description("Forward/backward throttle in the range -1..1.")]
    public float ThrottleInput { get; set; }
    /// <summary>Left/right steering in the range -1..1.</summary>
    [Description("Left/right steering in the range -1..1.")]
    public float SteerInput { get; set; }

    [Rpc.Broadcast(NetFlags.Reliable)]
    [Description("Broadcast driver inputs to all clients so the owner can simulate them. Called by VehicleDriverSeat on the driver's client whenever inputs change.")]
    public void SetDriveInputs(float throttle, float steer)
    {
        if (!IsCallerSeatedDriver(Rpc.Caller)) return;
        ThrottleInput = ClampDriveInput(throttle);
        SteerInput = ClampDriveInput(steer);
    }

    private bool IsCallerSeatedDriver(Connection caller)
    {
        if (caller == null || caller.IsHost) return true;
        var player = ScenePlayerRegistry.FindByOwner(GameObject.Scene, caller);
        if (player == null || player.SyncedSeat == null) return false;
        var seat = player.SyncedSeat.Components.Get<VehicleDriverSeat>();
        return seat != null && seat.Components.Get<BaseVehicle>(Sandbox.FindMode.InParent) == this;
    }

    private static float ClampDriveInput(float value)
    {
        return float.IsFinite(value) ? ClampF(value, -1f, 1f) : 0f;
    }

    [Description("Natural length of the suspension spring in units. Raycast: RestLength + WheelRadius downward from each <see cref=\"VehicleWheel\"/>.")]
    [Property, DefaultValue(18f)]
    public float RestLength { get; set; } = 18f;

    [Description("Wheel radius — extends ray reach (units).")]
    [Property, DefaultValue(18f)]
    public float WheelRadius { get; set; } = 18f;

    [Description("Spring rate (N/unit compression).")]
    [Property, DefaultValue(30000f)]
    public float SpringStrength { get; set; } = 30000f;

    [Description("Damper (N·s/unit).")]
    [Property, DefaultValue(4000f)]
    public float DamperStrength { get; set; } = 4000f;

    private TimeSince _steeringDebugTimer;

    /// <summary>True when the local player is in the driver seat. Enables client-side prediction.</summary>
    [Description("True when the local player is in the driver seat. Enables client-side prediction.")]
    private bool IsDrivenByLocalPlayer
    {
        get
        {
            if (Connection.Local == null) return false;
            var player = ScenePlayerRegistry.FindByOwner(GameObject.Scene, Connection.Local);
            if (player == null || player.IsProxy || player.SyncedSeat == null) return false;
            var seat = player.SyncedSeat.Components.Get<VehicleDriverSeat>();
            if (seat == null) return false;
            if (seat.Components.Get<BaseVehicle>(Sandbox.FindMode.InParent) != this) return false;
            return true;
        }
    }

    /// <summary>Rigidbody mass for integration / prediction; fallback if unset.</summary>
    [Description("Rigidbody mass for integration / prediction; fallback if unset.")]
    private float SimulationMass => (_rb != null && _rb.Mass > 0.01f) ? _rb.Mass : 2000f;

    // =====================================================================
    // LIFECYCLE (non-physics)
    // =====================================================================

    protected override void OnStart()
    {
        // Physics enabled on ALL connections (server simulates, clients need
        // a local body for prediction).
        _rb = Components.Get<Rigidbody>();
        _wheels = Components.GetAll<VehicleWheel>(Sandbox.FindMode.InChildren).ToArray();
        RefreshWheelCounts();

        if (IsProxy)
        {
            // Seed snapshot slots so extrapolation has a valid initial pose
            _lastPos = NetworkPosition;
            _lastRot = NetworkRotation;
            _lastVel = NetworkVelocity;
            _lastAngVel = NetworkAngularVelocity;
        }
        else
        {
            // Server / host: start at the placed transform so bodies / dynamics read correct WorldPosition (not world origin).
            NetworkPosition = GameObject.WorldPosition;
            NetworkRotation = GameObject.WorldRotation;
            NetworkVelocity = _rb?.Velocity ?? Vector3.Zero;
            NetworkAngularVelocity = _rb?.AngularVelocity ?? Vector3.Zero;
        }
    }

    private void RefreshWheelCounts()
    {
        _driveWheelCount = 0;
        _steeringWheelCount = 0;
        foreach (var wheel in _wheels)
        {
            if (wheel.IsDriveWheel) _driveWheelCount++;
            if (wheel.IsSteeringWheel) _steeringWheelCount++;
        }
    }

    protected override void OnUpdate()
    {
        if (!IsProxy) return;

        // Driver proxy: kinematic sim runs in OnFixedUpdate. Other proxies: extrapolate Network* snapshots.
        if (IsDrivenByLocalPlayer) return;

        float t = MathF.Min(_lastSnapshotTime, MaxExtrapolationTime);

        GameObject.WorldPosition = _lastPos + _lastVel * t;
        GameObject.WorldRotation = ExtrapolateRotation(_lastRot, _lastAngVel, t);

        if (_rb != null)
        {
            _rb.Velocity = _lastVel;
        }
    }

    protected override void OnFixedUpdate()
    {
        if (IsProxy)
        {
            if (IsDrivenByLocalPlayer)
            {
                _wasPredicting = true;
                RunKinematicPrediction();
                return;
            }

            // Was predicting → snap back to server truth once
            if (_wasPredicting)
            {
                _wasPredicting = false;
                _kinematicPredictionInitialized = false;
                GameObject.WorldPosition = NetworkPosition;
                GameObject.WorldRotation = NetworkRotation;
                if (_rb != null) _rb.Velocity = NetworkVelocity;
            }

            if (NetworkPosition != _lastPos || !NetworkRotation.Equals(_lastRot)
                || NetworkVelocity != _lastVel || NetworkAngularVelocity != _lastAngVel)
            {
                _lastPos = NetworkPosition;
                _lastRot = NetworkRotation;
                _lastVel = NetworkVelocity;
                _lastAngVel = NetworkAngularVelocity;
                _lastSnapshotTime = 0;
            }
            return;
        }

        // Server/host: full physics + write network properties
        if (_rb == null) return;

        RefreshWheelCounts();
        RunVehiclePhysics();

        NetworkPosition = GameObject.WorldPosition;
        NetworkRotation = GameObject.WorldRotation;
        NetworkVelocity = _rb.Velocity;
        NetworkAngularVelocity = _rb.AngularVelocity;
    }

    /// <summary>
    /// Client-side kinematic prediction for the local driver. Runs every FixedUpdate, integrating
    /// the same wheel forces as the host from the last received snapshot.
    /// </summary>
    /// <remarks>
    /// <c>Network*</c> stays at last host snapshot; do not write it here — avoids broadcasting
    /// kinematic guesses and fighting interpolation.
    /// <c>_wasPredicting</c> snaps back to the host pose when leaving the seat.
    /// </remarks>
    private void RunKinematicPrediction()
    {
        float dt = Time.Delta;

        if (!_kinematicPredictionInitialized)
        {
            _predictedPosition = NetworkPosition;
            _predictedRotation = NetworkRotation;
            _predictedVelocity = NetworkVelocity;
            _predictedAngularVelocity = NetworkAngularVelocity;
            _kinematicPredictionInitialized = true;
        }

        RefreshWheelCounts();
        GameObject.WorldPosition = _predictedPosition;
        GameObject.WorldRotation = _predictedRotation;

        Vector3 forward = GetForwardVectorFromRotation(_predictedRotation);
        Vector3 up = _predictedRotation.Up;
        Vector3 bodyOrigin = _predictedPosition;
        float steerAngle = ComputeSteerAngleRadians();

        Vector3 force = Vector3.Zero;
        Vector3 torque = Vector3.Zero;

        foreach (var wheel in _wheels)
        {
            if (!TrySimulateWheel(wheel, forward, up, bodyOrigin,
                    _predictedVelocity, _predictedAngularVelocity, steerAngle,
                    out var rayStart, out var wheelForce, out var friction))
                continue;

            Vector3 totalWheelForce = wheelForce + friction;
            force += totalWheelForce;
            Vector3 r = rayStart - bodyOrigin;
            torque += Vector3.Cross(r, totalWheelForce);
        }

        float mass = SimulationMass;
        _predictedVelocity += (force / mass) * dt;

        Vector3 horizVel = _predictedVelocity.WithZ(0f);
        float horizontalSpeed = horizVel.Length;

        ApplyLowSpeedYawAssist(ref _predictedAngularVelocity, up, horizontalSpeed, dt);

        Vector3 angAccel = torque / (mass * 8f);
        _predictedAngularVelocity += angAccel * dt;

        TryLogSteeringPhysics(steerAngle, forward, up, _predictedVelocity, _predictedAngularVelocity, horizontalSpeed, "pred");

        float damping = MathF.Abs(ThrottleInput) > ThrottleDeadzone ? DriveDamping : CoastDamping;
        _predictedVelocity *= MathF.Max(0f, 1f - damping * dt);

        horizVel = _predictedVelocity.WithZ(0f);
        float fwdSpeed = Vector3.Dot(horizVel, forward);
        if (MaxSpeed > 0f && MathF.Abs(fwdSpeed) > MaxSpeed)
        {
            _predictedVelocity -= forward * (fwdSpeed - MathF.Sign(fwdSpeed) * MaxSpeed);
        }

        _predictedPosition += _predictedVelocity * dt;
        _predictedRotation = ExtrapolateRotation(_predictedRotation, _predictedAngularVelocity, dt);

        GameObject.WorldPosition = _predictedPosition;
        GameObject.WorldRotation = _predictedRotation;

        if (_rb != null)
        {
            _rb.Velocity = _predictedVelocity;
        }
    }

    private float ComputeSteerAngleRadians()
    {
        return -SteerInput * MaxSteerAngle;
    }
    /// <summary>
    /// Core tyre-physics step. Called every FixedUpdate on the host.
    /// </summary>
    /// <remarks>
    /// Sign: <c>-SteerInput</c> so player right (+1 with steerSign -1) matches physical “turn right”.
    /// Suspension: spring + damper on compression; normal load drives tire friction μ·Fn.
    /// Tire: combined friction circle — lateral elastic slip (not “patch = body velocity inverted”),
    /// longitudinal drive / brake / roll / coast with wheel splits (drive vs steer).
    /// </remarks>
    private void RunVehiclePhysics()
    {
        if (_rb == null) return;

        Vector3 forward = GetForwardVector();
        Vector3 up = WorldRotation.Up;
        Vector3 bodyOrigin = GameObject.WorldPosition;

        float steerAngle = ComputeSteerAngleRadians();

        // -----------------------------------------------------------------
        // PER-WHEEL: suspension + friction as FORCES at wheel
        // -----------------------------------------------------------------
        foreach (var wheel in _wheels)
        {
            if (!TrySimulateWheel(wheel, forward, up, bodyOrigin,
                    _rb.Velocity, _rb.AngularVelocity, steerAngle,
                    out var rayStart, out var wheelForce, out var friction))
                continue;

            // Apply at wheel point -> force + torque from offset.
            _rb.ApplyForceAt(rayStart, wheelForce);
            _rb.ApplyForceAt(rayStart, friction);
        }

        // -----------------------------------------------------------------
        // LAYER 2 — Bonus yaw in the horizontal direction only (no pitch / roll).
        // Low speed: wheel torque at this mass is weak, so we ease toward steer * MaxSteerAssistAngularVelocity.
        // -----------------------------------------------------------------
        var angVel = _rb.AngularVelocity;
        Vector3 horizVel = _rb.Velocity.WithZ(0f);
        float horizontalSpeed = horizVel.Length;

        ApplyLowSpeedYawAssist(ref angVel, up, horizontalSpeed, Time.Delta);
        _rb.AngularVelocity = angVel;

        TryLogSteeringPhysics(steerAngle, forward, up, _rb.Velocity, _rb.AngularVelocity, horizontalSpeed, "host");

        // -----------------------------------------------------------------
        // LAYER 3 — Speed controls
        // -----------------------------------------------------------------
        _rb.LinearDamping = MathF.Abs(ThrottleInput) > ThrottleDeadzone
            ? DriveDamping
            : CoastDamping;

        horizVel = _rb.Velocity.WithZ(0f);
        float fwdSpeed = Vector3.Dot(horizVel, forward);
        if (MaxSpeed > 0f && MathF.Abs(fwdSpeed) > MaxSpeed)
        {
            _rb.Velocity -= forward * (fwdSpeed - MathF.Sign(fwdSpeed) * MaxSpeed);
        }
    }

    // =====================================================================
    // PHYSICS COMPUTATION HELPERS
    // =====================================================================

    /// <summary>Longitudinal tire force (Fx, N): rolling resistance + drive / brake when ThrottleInput ≠ 0 + coast grip.</summary>
    private float ComputeLongitudinalForce(VehicleWheel wheel, float vLong, float Fn)
    {
        float fLong = 0f;

        // Rolling resistance — always opposes current longitudinal slide
        if (MathF.Abs(vLong) > MinPatchSpeed)
        {
            fLong = -MathF.Sign(vLong) * RollingResistanceCoefficient * Fn;
        }

        int driveCount = _driveWheelCount > 0 ? _driveWheelCount : _wheels.Length;
        float totalF = MaxDriveForce / MathF.Max(1f, driveCount);

        bool isDrive = wheel.IsDriveWheel || _driveWheelCount == 0;

        if (!isDrive)
            return fLong;

        // Engine / brake — throttle-driven
        if (MathF.Abs(ThrottleInput) > ThrottleDeadzone)
            return fLong + ThrottleInput * totalF;

        // Lossy "coast brake/drive" proportional to forward patch speed — easier to slow / creep
        float coast = -CoastLongitudinalGrip * vLong;
        return fLong + coast;
    }

    /// <summary>
    /// Low-speed yaw assist weight: courbe 1/(1 + vitesse/falloff) avec plancher
    /// (<see cref="YawAssistSpeedFloor"/>) et suppression optionnelle de l’assist
    /// quand le bus accélère (<see cref="YawAssistThrottleSuppression"/>).
    /// </summary>
    private float ComputeYawAssistWeight(float horizontalSpeed)
    {
        float curve = 1f / (1f + horizontalSpeed / MathF.Max(8f, SteerSpeedFalloff));
        float floor = YawAssistSpeedFloor + (1f - YawAssistSpeedFloor) * curve;
        float weight = LowSpeedYawAssist * floor;

        float thr = MathF.Abs(ThrottleInput);
        if (thr > ThrottleDeadzone && YawAssistThrottleSuppression > 0.001f)
        {
            float suppress = 1f - YawAssistThrottleSuppression * thr;
            weight *= ClampF(suppress, 0.12f, 1f);
        }
        return weight;
    }

    /// <summary>Eases the yaw rate about the vehicle up axis toward the steering target, weighted by <see cref="ComputeYawAssistWeight"/>.</summary>
    private void ApplyLowSpeedYawAssist(
        ref Vector3 angularVelocity,
        Vector3 vehicleUp,
        float horizontalSpeed,
        float dt)
    {
        if (LowSpeedYawAssist <= 0.001f || MathF.Abs(SteerInput) < 0.04f) return;

        Vector3 upAxis = vehicleUp.Normal;
        if (upAxis.LengthSquared < 0.25f) upAxis = Vector3.Up;

        float weight = ComputeYawAssistWeight(horizontalSpeed);
        float speedBlend = SpeedForFullSteerAssist > 1f
            ? MathF.Min(1f, horizontalSpeed / SpeedForFullSteerAssist)
            : 0f;
        float highSpeedExtra = 1f + HighSpeedYawExtra * speedBlend;
        float targetYaw = -SteerInput * MaxSteerAssistAngularVelocity * highSpeedExtra;

        float currentAlongUp = Vector3.Dot(angularVelocity, upAxis);
        float nextAlongUp = currentAlongUp + (targetYaw - currentAlongUp) * MathF.Min(1f, dt * SteerSmoothness * weight);

        angularVelocity += upAxis * (nextAlongUp - currentAlongUp);
    }

    /// <summary>Get forward vector from a given rotation.</summary>
    private Vector3 GetForwardVectorFromRotation(Rotation rot)
    {
        return ForwardAxis switch
        {
            VehicleForwardAxis.Forward => rot.Forward,
            VehicleForwardAxis.Backward => rot.Backward,
            VehicleForwardAxis.Left => rot.Left,
            VehicleForwardAxis.Right => rot.Right,
            _ => rot.Forward,
        };
    }

    /// <summary>Returns the vehicle's forward vector using the configured axis.</summary>
    private Vector3 GetForwardVector()
    {
        return ForwardAxis switch
        {
            VehicleForwardAxis.Forward => WorldRotation.Forward,
            VehicleForwardAxis.Backward => WorldRotation.Backward,
            VehicleForwardAxis.Left => WorldRotation.Left,
            VehicleForwardAxis.Right => WorldRotation.Right,
            _ => WorldRotation.Forward,
        };
    }

    private static float ClampF(float value, float min, float max)
    {
        if (value < min) return min;
        if (value > max) return max;
        return value;
    }

    /// <summary>
    /// Extrapolates a rotation by applying an angular velocity (rad/s) for <paramref name="dt"/> seconds.
    /// Used by the proxy OnUpdate loop and by kinematic prediction.
    /// </summary>
    [Description("Extrapolates rotation by applying angular velocity (rad/s) for dt seconds.")]
    private static Rotation ExtrapolateRotation(Rotation baseRot, Vector3 angVel, float dt)
    {
        float angle = angVel.Length * dt;
        if (angle < 0.0001f) return baseRot;
        return Rotation.FromAxis(angVel.Normal, angle) * baseRot;
    }

    public void PrePhysicsStep()
    {
        // No extra work before tick; OnFixedUpdate does all physics on server.
    }

    /// <summary>Après l’étape physique : les CharacterController ont déjà pu injecter des impulsions ; on les dissipe si le bus est censé être à l’arrêt sans entrées.</summary>
    [Description("Appelé après la simulation physique : les CharacterController ont déjà pu injecter des impulsions ; on les dissipe si le bus est censé être à l’arrêt sans entrées.")]
    public void PostPhysicsStep()
    {
        ApplyAntiCharacterShove();
    }

    private void ApplyAntiCharacterShove()
    {
        if (!ResistCharacterShove || IsProxy || _rb == null)
            return;
        if (MathF.Abs(ThrottleInput) > ThrottleDeadzone)
            return;
        if (MathF.Abs(SteerInput) > AntiShoveSteerDeadzone)
            return;

        int minGround = Math.Max(1, AntiShoveMinGroundedWheels);
        int grounded = 0;
        foreach (var w in _wheels)
        {
            if (w != null && w.IsGrounded)
                grounded++;
        }
        if (grounded < minGround)
            return;

        float dt = Time.Delta;
        if (dt <= 0f || dt > 0.25f)
            return;

        var v = _rb.Velocity;
        var horiz = v.WithZ(0f);
        float hs = horiz.Length;
        if (hs > 0.0001f && hs < AntiShoveMaxHorizSpeed && AntiShoveHorizontalDump > 0.001f)
        {
            float factor = 1f - MathF.Exp(-AntiShoveHorizontalDump * dt);
            var next = horiz * (1f - factor);
            _rb.Velocity = new Vector3(next.x, next.y, v.z);
        }

        var ang = _rb.AngularVelocity;
        float angL = ang.Length;
        if (angL > 0.0001f && angL < 2.5f && AntiShoveAngularDump > 0.001f)
        {
            float af = 1f - MathF.Exp(-AntiShoveAngularDump * dt);
            _rb.AngularVelocity = ang * (1f - af);
        }
    }
}
