/*
 * Abstract base for hostile NPC brains, simulated only on the host or offline. Each fixed tick it
 * picks the nearest living hostile player. With no target it clears combat sight, forces Patrol
 * and wanders. Otherwise it hands the tick to the combat state machine. It then publishes the mood
 * and drives NpcMovement with the resulting wish. Subclasses supply perception, engagement, memory
 * radius and the three wish builders, and may hook start-up, Suspect entry and per-tick combat
 * actions.
 */
namespace TheFirstSpark.AI;

[Description( "Base de tous les cerveaux NPC hostiles. Gère uniquement la FSM (Patrol / Suspect / Search / Combat), la recherche de cible, le hivemind et la bulle d'humeur. Le mouvement est entièrement délégué à NpcMovement." )]
public abstract partial class NpcBrainBase : Component
{
	// ── Propriétés publiques ──────────────────────────────────────────────

	[Property, DefaultValue( 18f ), Description( "Âge maximum (secondes) d'un rapport de faction pour qu'il reste valide." )]
	public float FactionKnowledgeMaxAge { get; set; } = 18f;

	[Property, DefaultValue( 8500f ), Description( "Distance maximale de poursuite via hivemind (0 = illimité)." )]
	public float FactionChaseMaxDistance { get; set; } = 8500f;

	[Property, Range( 0f, 20000f ), DefaultValue( 2400f ),
		Description( "Rayon max autour duquel un NPC réagit à une info hivemind (0 = infini). Empêche toute une zone de converger sur le joueur depuis l'autre bout de la carte." )]
	public float HiveReactRadius { get; set; } = 2400f;

	[Property,
		Description( "Si true, une info hivemind peut sortir un NPC de la patrouille. Sinon, il faut déjà être en alerte." )]
	public bool HivePullsFromPatrol { get; set; }

	[Property, Range( 1f, 120f ), DefaultValue( 12f ), Description( "Durée maximale de l'état Search avant retour en Patrol." )]
	public float SearchDuration { get; set; } = 12f;

	// ── FSM ──────────────────────────────────────────────────────────────

	[DefaultValue( AiState.Patrol )] protected AiState State { get; private set; } = AiState.Patrol;
	protected Vector3 LastSeenEnemyPos { get; private set; }
	protected TimeSince SinceCombatSight { get; private set; }
	protected bool HadCombatSight { get; private set; }

	/// <summary>
	/// Restarted by EnterSearch, so time in Search counts from the latest entry.
	/// </summary>
	TimeSince _sinceEnteredSearch;
	/// <summary>
	/// Restarted only on a real transition into Suspect; subclasses read it through
	/// SinceEnteredSuspect.
	/// </summary>
	TimeSince _sinceEnteredSuspect;

	[Description( "Permet aux sous-classes (ex. suspicion) de forcer l'état FSM." )]
	protected void SetFsmState( AiState next ) => State = next;

	// ── Accesseurs internes ──────────────────────────────────────────────

	protected NpcMovement Movement { get; private set; }
	protected HealthComponent SelfHealth { get; private set; }

	[Description( "Durée de mémorisation d'un ennemi hors vue avant de perdre la piste." )]
	protected abstract float MemorySeconds { get; }

	[Description( "Met à jour isAware : le NPC voit-il personnellement l'ennemi ?" )]
	protected abstract void UpdatePersonalAwareness( GameObject target, float dist, out bool isAware );

	[Description( "Vrai si le NPC est en engagement actif (vue confirmée + conditions d'attaque remplies)." )]
	protected abstract bool IsEngaging( GameObject target, float dist, bool isAware );

	[Description( "Vrai si une proximité sonore / olfactive justifie un état Search sans vue." )]
	protected virtual bool IsSoundAlert( GameObject target, float dist, bool isAware, bool engaging ) => false;

	[Description( "Rayon de mémoire de poursuite après perte de vue." )]
	protected abstract float GetMemoryRadius( float dist, bool isAware, bool engaging );

	[Description( "Construit le vecteur wish en mode Patrol." )]
	protected abstract Vector3 BuildPatrolWish();

	[Description( "Construit le vecteur wish en mode Combat." )]
	protected abstract Vector3 BuildCombatWish( GameObject target, float dist, Faction myFaction );

	[Description( "Construit le vecteur wish en mode Search / Suspect." )]
	protected abstract Vector3 BuildSearchWish( GameObject target, float dist, Faction myFaction, Vector3 focus );

	[Description( "Action de combat (tir, mêlée...) appelée à chaque tick en mode Combat." )]
	protected virtual void OnCombatAction( GameObject target, float dist, Faction myFaction ) { }

	[Description( "Appelé lors de l'entrée en état Suspect (initialisation sous-classe)." )]
	protected virtual void OnEnterSuspect() { }

	[Description( "Hook de post-init (après que Movement et SelfHealth sont assignés)." )]
	protected virtual void OnBrainStart() { }

	protected override void OnStart()
	{
		// Both lookups happen before OnBrainStart, so subclass start-up can rely on them. Either
		// one may be null: a missing NpcMovement halts the loop, while a missing HealthComponent
		// does not.
		Movement = Components.Get<NpcMovement>();
		SelfHealth = Components.Get<HealthComponent>();
		OnBrainStart();
	}

	// ── Boucle principale ─────────────────────────────────────────────────

	protected override void OnFixedUpdate()
	{
		// Clients never run the brain; they see its result through the synced Mood on
		// NpcAiMoodSync.
		if ( !GameNetworkAuthority.IsOfflineOrHost ) return;
		if ( Movement == null ) return;
		if ( SelfHealth != null && !SelfHealth.IsAlive ) return;

		// An NPC without a HealthComponent is treated as Neutral when picking hostile targets.
		var myFaction = SelfHealth?.Faction ?? Faction.Neutral;
		var target = FindTarget( myFaction );

		Vector3 wish;
		// The null check and the validity check together cover a target destroyed since lookup. In
		// either case the NPC drops combat sight and returns to Patrol on this very tick.
		if ( target == null || !target.IsValid )
		{
			ResetCombatMemory();
			State = AiState.Patrol;
			wish = BuildPatrolWish();
		}
		else
		{
			wish = RunCombatFsm( target, myFaction );
		}

		// Runs after this tick's state change and before movement, so the bubble reflects the
		// state that produced the wish.
		UpdateMoodBubble();
		Movement.Drive( wish, ShouldUseNavMesh() );
	}

	// ── Logique FSM ───────────────────────────────────────────────────────

	void EnterSearch()
	{
		// Setting a TimeSince to zero marks "now" as the entry time.
		State = AiState.Search;
		_sinceEnteredSearch = 0f;
	}

	/// <summary>
	/// Unlike ResetCombatMemory, this also forces Patrol.
	/// </summary>
	void ClearAggro()
	{
		State = AiState.Patrol;
		HadCombatSight = false;
	}

	void ResetCombatMemory()
	{
		HadCombatSight = false;
	}

	[Description( "Accessible aux sous-classes (HumanNpcBrain) pour forcer l'état Suspect." )]
	protected void EnterSuspectState()
	{
		// Re-entering Suspect does nothing, so repeated calls neither reset the timer nor re-run
		// OnEnterSuspect.
		if ( State == AiState.Suspect ) return;
		State = AiState.Suspect;
		_sinceEnteredSuspect = 0f;
		OnEnterSuspect();
	}

	protected float SinceEnteredSuspect => _sinceEnteredSuspect;

	Vector3 ResolveSearchFocus( GameObject target, bool factionKnows, Vector3 huntPos, bool memoryChase,
		bool hiveChase )
	{
		// Priority order is: the NPC's own remembered position, then the hive-reported position
		// (only if both hiveChase and factionKnows), else the target's live position.
		if ( memoryChase ) return LastSeenEnemyPos;
		if ( hiveChase && factionKnows ) return huntPos;
		return target.WorldPosition;
	}

	[Description( "Par défaut : NavMesh partout sauf en Patrol." )]
	protected virtual bool ShouldUseNavMesh() => Movement.PreferNavMesh && State != AiState.Patrol;

	// ── Recherche de cible ────────────────────────────────────────────────

	protected virtual GameObject FindTarget( Faction myFaction )
	{
		// By default only players are candidates; subclasses may widen this.
		return FindNearestHostilePlayer( myFaction );
	}

	protected GameObject FindNearestHostilePlayer( Faction myFaction )
	{
		GameObject best = null;
		var bestD = float.MaxValue;

		// With no scene there is nothing to scan, and the caller falls back to Patrol.
		if ( Scene == null ) return null;

		ScenePlayerRegistry.ForEachInScene( Scene, pc =>
		{
			// Health is searched on the player and its descendants. Players without health, dead
			// players and non-hostile players are skipped.
			var h = pc.Components.Get<HealthComponent>( FindMode.InSelfAndDescendants );
			if ( h == null || !h.IsAlive ) return;
			if ( !FactionRules.IsHostile( myFaction, h.Faction ) ) return;
			// Uses full 3D distance, unlike the flattened vector used for the combat wish.
			var d = (pc.WorldPosition - WorldPosition).Length;
			// The strict comparison keeps the first player found on a tie. For example, two
			// players both at 300 units leave the first one as best.
			if ( d >= bestD ) return;
			bestD = d;
			best = pc.GameObject;
		} );

		return best;
	}

	// ── Bulle d'humeur ────────────────────────────────────────────────────

	void UpdateMoodBubble()
	{
		// The component is looked up every tick, and an NPC without it simply shows no mood.
		var sync = Components.Get<NpcAiMoodSync>();
		if ( sync == null ) return;

		// Suspect and Search share the Searching mood; Patrol and any other state map to Idle.
		sync.Mood = State switch
		{
			AiState.Suspect or AiState.Search => NpcAiMood.Searching,
			AiState.Combat => NpcAiMood.Alert,
			_ => NpcAiMood.Idle
		};
	}
}
