/*
 * Melee chasing brain that fills in the base class's movement hooks. Patrol wanders at
 * IdleWanderSpeed. Combat heads straight at the target in the horizontal plane. Search steers
 * toward a focus point supplied by the base state machine. Each of the three wish builders turns
 * the NPC to face its wish when the wish is long enough, and stores it in _lastWish. Engagement is
 * simply personal awareness, and a proximity alert fires only for a target that is close but
 * unseen.
 */
namespace TheFirstSpark.AI;

[Description( "Cerveau de poursuite mêlée : détecte et charge le joueur, inflige des dégâts au contact. Utilisé par les prédateurs (loups) et les créatures Brumeux — pas de sous-classe vide nécessaire, il suffit de varier les propriétés dans le prefab." )]
public partial class MeleeChaserAi : NpcBrainBase
{
	[Property, DefaultValue( 140f )] public float MoveSpeed { get; set; } = 140f;
	[Property, DefaultValue( 480f )] public float DetectionRange { get; set; } = 480f;

	/// <summary>
	/// Constrained to 10–178 degrees. With the default of 90, the full frontal cone is 180 degrees.
	/// </summary>
	[Property, Range( 10f, 178f ), DefaultValue( 90f )]
	public float ViewHalfAngle { get; set; } = 90f;

	[Property, DefaultValue( 420f ), Description( "LOS omnidirectionnel à cette distance (flanc / dos)." )]
	public float FlankSenseRange { get; set; } = 420f;

	[Property, DefaultValue( 22f ), Description( "Rayon de tolérance LOS pour la détection de flanc (plus permissif que la vision frontale)." )]
	public float FlankLosRadius { get; set; } = 22f;

	[Property, DefaultValue( 6f )] public float AggroMemorySeconds { get; set; } = 6f;

	[Property, DefaultValue( 1.5f )]
	public float MemoryRangeMultiplier { get; set; } = 1.5f;

	[Property, DefaultValue( 0f ), Description( "Proximité sans vue qui déclenche un Search (simulation odorat). 0 = désactivé." )]
	public float SoundRange { get; set; }

	// ── Attaque ───────────────────────────────────────────────────────────

	[Property, DefaultValue( 48f )] public float MeleeRange { get; set; } = 48f;
	[Property, DefaultValue( 18f )] public float MeleeDamage { get; set; } = 18f;
	[Property, DefaultValue( 0.75f )] public float MeleeCooldownSeconds { get; set; } = 0.75f;

	// ── Mouvement ─────────────────────────────────────────────────────────

	[Property, DefaultValue( 58f )] public float IdleWanderSpeed { get; set; } = 58f;

	[Property, DefaultValue( 0.55f ),
		Description( "Scale appliqué à la vitesse quand le NPC s'approche sans avoir de vue directe." )]
	public float InvestigateSpeedScale { get; set; } = 0.55f;

	// ── Index de timing ──────────────────────────────────────────────────

	TimeSince _sinceMelee;
	/// <summary>
	/// Holds the vector most recently returned by any of the patrol, combat or search builders.
	/// </summary>
	Vector3 _lastWish;

	// ── NpcBrainBase overrides ────────────────────────────────────────────

	protected override float MemorySeconds => AggroMemorySeconds;

	/// <summary>
	/// No extra attack condition applies here, so the NPC counts as engaging exactly when it
	/// personally perceives the target.
	/// </summary>
	protected override bool IsEngaging( GameObject target, float dist, bool isAware ) => isAware;

	protected override bool IsSoundAlert( GameObject target, float dist, bool isAware, bool engaging )
	{
		// Proximity alone only counts for an unseen target, and a SoundRange of zero or less
		// disables it. For example, with SoundRange 200, an unaware NPC at distance 150 returns
		// true, and at 250 returns false.
		if ( engaging || isAware || SoundRange <= 0f ) return false;
		return dist <= SoundRange;
	}

	protected override Vector3 BuildPatrolWish()
	{
		// The wander wish comes from NpcMovement; this brain only sets the speed, faces the result
		// and records it.
		var wish = Movement.ComputeWanderWish( IdleWanderSpeed );
		OrientIfMoving( wish );
		_lastWish = wish;
		return wish;
	}

	protected override Vector3 BuildCombatWish( GameObject target, float dist, Faction myFaction )
	{

		// Zeroing Z ignores height difference, so the chase direction and the facing from
		// OrientIfMoving stay level even when the target is above or below.
		var toEnemyFlat = (target.WorldPosition - WorldPosition).WithZ( 0f );

		var combatWish = FlatWishOrZero( toEnemyFlat, MoveSpeed );
		if ( combatWish.LengthSquared < 4f && dist <= DetectionRange && dist > 6f && toEnemyFlat.LengthSquared > 0.01f )
		{
			combatWish = toEnemyFlat.Normal * (MoveSpeed * InvestigateSpeedScale);
		}

		OrientIfMoving( combatWish );
		_lastWish = combatWish;
		return combatWish;
	}

	protected override Vector3 BuildSearchWish( GameObject target, float dist, Faction myFaction, Vector3 focus )
	{

		// Passes MoveSpeed as the chase speed and 62% of it as the second speed. With the default
		// of 140, the second speed is 86.8.
		var towardFocus = Movement.ComputeChaseOrLocalSearchWish( focus, MoveSpeed, MoveSpeed * 0.62f );

		OrientIfMoving( towardFocus );
		_lastWish = towardFocus;
		return towardFocus;
	}

	// ── Helpers ───────────────────────────────────────────────────────────

	void OrientIfMoving( Vector3 wish )
	{
		// A squared length of 4 means 2 units. Shorter wishes, including zero, leave the rotation
		// unchanged, so a stationary NPC keeps its last facing instead of snapping to a degenerate
		// direction.
		if ( wish.LengthSquared > 4f )
			GameObject.WorldRotation = Rotation.LookAt( wish.Normal, Vector3.Up );
	}

	static Vector3 FlatWishOrZero( Vector3 flat, float speed )
	{
		// Vectors shorter than 0.1 units (squared 0.01) give zero instead of being normalised. Any
		// other input yields a vector exactly `speed` long.
		if ( flat.LengthSquared < 0.01f ) return Vector3.Zero;
		return flat.Normal * speed;
	}
}
