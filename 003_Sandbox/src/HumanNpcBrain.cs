using System;
using System.Collections.Generic;
using Sandbox;
using TheFirstSpark.AI;

/// <summary>
/// Cerveau d'un NPC humain armé. Patrouille sur waypoints (ou errance), suspicion progressive, recherche,
/// combat à distance. Utilise <see cref="NpcWeaponController"/> pour tirer et <see cref="CoverPoint"/> pour se mettre à couvert.
/// </summary>
public sealed partial class HumanNpcBrain : NpcBrainBase, Sandbox.Internal.IFixedUpdateSubscriber
{
	// Waypoints de patrouille (vide = errance ancrée à DisplayAnchor).
	[Property] public List<GameObject> PatrolWaypoints { get; set; } = new();
	[Property, Range( 20f, 300f ), DefaultValue( 55f )] public float PatrolSpeed { get; set; } = 55f;
	[Property, Range( 0f, 5f ), DefaultValue( 0.8f )] public float PatrolPauseSeconds { get; set; } = 0.8f;
	[Property, Range( 10f, 200f ), DefaultValue( 60f )] public float PatrolArriveDistance { get; set; } = 60f;
	int _patrolIndex;
	bool _patrolWaiting;
	TimeUntil _patrolPauseEnd;

	float _suspicion;

	// Distance max auto-éveil par LOS frontal (vision classique).
	[Property, Range( 200f, 3000f ), DefaultValue( 900f )] public float AwarenessRange { get; set; } = 900f;
	// Demi-angle de vision frontale (FOV).
	[Property, Range( 30f, 170f ), DefaultValue( 90f )] public float ViewHalfAngle { get; set; } = 90f;
	// Rayon d'omni-perception très proche (entendre/sentir, peu importe l'orientation).
	[Property, Range( 50f, 600f ), DefaultValue( 220f )] public float CloseOmniRange { get; set; } = 220f;
	// Demi-angle périphérique pour entrer en suspicion (sans attaquer direct).
	[Property, Range( 30f, 170f ), DefaultValue( 140f )] public float PeripheralHalfAngle { get; set; } = 140f;
	[Property, Range( 100f, 2000f ), DefaultValue( 450f )] public float PeripheralRange { get; set; } = 450f;
	/// <summary>Si false, la zone périphérique ne monte pas la suspicion (évite de faire réagir toute la ligne).</summary>
	[Property] public bool PeripheralBuildsSuspicion { get; set; }
	// Vitesse de montée de la suspicion (×/s) — patrouille ordinaire.
	[Property, Range( 0.1f, 5f ), DefaultValue( 0.55f )] public float SuspicionBuildRate { get; set; } = 0.55f;
	// Vitesse de montée en périphérique avec amplitude proche du centre (dernier tiers angulaire).
	[Property, Range( 0.5f, 10f ), DefaultValue( 1.8f )] public float SuspicionBuildFastRate { get; set; } = 1.8f;
	// Vitesse de descente quand rien ne se passe (×/s).
	[Property, Range( 0.1f, 3f ), DefaultValue( 0.3f )] public float SuspicionDecayRate { get; set; } = 0.3f;
	// Seuil à partir duquel le NPC passe en AiState.Suspect et lève la garde.
	[Property, Range( 0.05f, 0.9f ), DefaultValue( 0.35f )] public float SuspectThreshold { get; set; } = 0.35f;
	// Durée max en AiState.Suspect avant retour en patrouille.
	[Property, Range( 2f, 20f ), DefaultValue( 8f )] public float SuspectTimeoutSeconds { get; set; } = 8f;

	[Property] public NpcWeaponController Weapon { get; set; }

	// Distance idéale pour ouvrir le feu (entre StrafeMinRange et cette valeur, le NPC strafe).
	[Property, Range( 100f, 2500f ), DefaultValue( 850f )] public float CombatRange { get; set; } = 850f;
	[Property, Range( 50f, 500f ), DefaultValue( 200f )] public float StrafeMinRange { get; set; } = 200f;
	[Property, Range( 50f, 1500f ), DefaultValue( 600f )] public float CloseInRange { get; set; } = 600f;
	[Property, Range( 30f, 300f ), DefaultValue( 95f )] public float CombatSpeed { get; set; } = 95f;
	[Property, Range( 40f, 350f ), DefaultValue( 180f )] public float StrafeRadius { get; set; } = 180f;
	[Property, Range( 0.5f, 8f ), DefaultValue( 2.8f )] public float StrafeFlipInterval { get; set; } = 2.8f;
	int _strafeSide = 1;
	TimeSince _sinceLastStrafeFlip;
	int _salt;

	float _lastTargetDist;

	// Cache des couvertures (rafraîchi périodiquement).
	List<CoverPoint> _coverCache;
	TimeSince _sinceCoverRefresh;
	[Property, Range( 0.5f, 10f ), DefaultValue( 2f )] public float CoverSearchInterval { get; set; } = 2f;
	[Property, Range( 100f, 2000f ), DefaultValue( 900f )] public float CoverMaxDistance { get; set; } = 900f;
	[Property, Range( 20f, 150f ), DefaultValue( 55f )] public float CoverArriveDistance { get; set; } = 55f;
	GameObject _currentCover;
	TimeSince _sinceLastCoverSearch;

	// Durée pendant laquelle le NPC continue de viser la dernière position connue après perte de LOS.
	[Property, Range( 1f, 30f ), DefaultValue( 7f )] public float CombatMemorySeconds { get; set; } = 7f;
	// Affiche zone de patrouille, cône de vue et migration de couverture en debug visuel (gizmos scène).
	[Property, DefaultValue( true )] public bool DrawDebugGizmos { get; set; } = true;

	Vector3 _lastWish;

	protected override float MemorySeconds => CombatMemorySeconds;

	protected override void OnBrainStart()
	{
		if ( Weapon is null )
			Weapon = Components.Get<NpcWeaponController>();
		Movement.WanderArriveDistance = PatrolArriveDistance;
		var p = WorldPosition;
		_salt = HashCode.Combine( (int)MathF.Round( p.x * 0.3f ), (int)MathF.Round( p.y * 0.3f ), (int)MathF.Round( p.z * 0.3f ) );
		_strafeSide = ( _salt & 1 ) == 0 ? 1 : -1;
	}

	protected override void OnFixedUpdate()
	{
		if ( GameNetworkAuthority.IsOfflineOrHost )
		{
			TickSuspicionFsm();
		}
		base.OnFixedUpdate();
	}

	/// <summary>Bascule Patrol↔Suspect selon la suspicion accumulée.</summary>
	void TickSuspicionFsm()
	{
		switch ( State )
		{
			case AiState.Patrol:
				if ( _suspicion >= SuspectThreshold )
					EnterSuspectState();
				break;

			case AiState.Suspect:
				// Timeout natif (peu importe la suspicion instantanée) ou redescente explicite : retour à patrouille.
				bool redescended = _suspicion <= 0f;
				if ( redescended || SinceEnteredSuspect > SuspectTimeoutSeconds )
				{
					SetFsmState( AiState.Patrol );
					_suspicion = 0f;
					_currentCover = null;
				}
				break;
		}
	}

	protected override void OnEnterSuspect()
	{
		// En Suspect, le NPC ne sait pas encore où est l'ennemi : on relâche la couverture du combat précédent.
		_currentCover = null;
	}

	protected override bool ShouldUseNavMesh()
	{
		if ( !Movement.PreferNavMesh ) return false;
		return State switch
		{
			AiState.Patrol => false,
			// Suspect : micro-mouvements gérés manuellement pour rester réactifs.
			AiState.Suspect => false,
			// Recherche : on suit la dernière position connue, donc le navmesh est utile.
			AiState.Search => true,
			// Combat : navmesh seulement au-delà de la distance minimale de strafe.
			AiState.Combat => _lastTargetDist > StrafeMinRange,
			_ => false
		};
	}

	protected override bool IsEngaging( GameObject target, float dist, bool isAware )
	{
		// Combat (engagement) seulement si l'IA "voit" l'ennemi (LOS, FOV forgiveness ou omni close).
		return isAware;
	}

	protected override float GetMemoryRadius( float dist, bool isAware, bool engaging )
	{
		return CombatRange * 1.5f;
	}

	protected override Vector3 BuildPatrolWish()
	{
		var wish = ( PatrolWaypoints != null && PatrolWaypoints.Count > 0 )
			? ComputeWaypointWish()
			: Movement.ComputeWanderWish( PatrolSpeed );

		OrientToWish( wish );
		_lastWish = wish;
		return wish;
	}

	Vector3 ComputeWaypointWish()
	{
		var wp = PatrolWaypoints[ _patrolIndex ];
		if ( wp is null || !wp.IsValid ) return Vector3.Zero;

		if ( _patrolWaiting )
		{
			if ( _patrolPauseEnd )
				_patrolWaiting = false;
			else
				return Vector3.Zero;
		}

		var diff = ( wp.WorldPosition - WorldPosition ).WithZ( 0 );
		if ( diff.Length > PatrolArriveDistance )
		{
			OrientToWish( diff );
			return diff.Normal * PatrolSpeed;
		}

		// Atteint le waypoint : pause puis on passe au suivant.
		_patrolWaiting = true;
		_patrolPauseEnd = PatrolPauseSeconds;
		_patrolIndex = ( _patrolIndex + 1 ) % PatrolWaypoints.Count;
		return Vector3.Zero;
	}

	protected override Vector3 BuildSearchWish( GameObject target, float dist, Faction myFaction, Vector3 focus )
	{
		var wish = Movement.ComputeChaseOrLocalSearchWish( focus, CombatSpeed * 0.85f, CombatSpeed * 0.55f );
		OrientToWish( wish );
		_lastWish = wish;
		return wish;
	}

	protected override Vector3 BuildCombatWish( GameObject target, float dist, Faction myFaction )
	{
		var focus = target.WorldPosition;
		var toT = ( focus - WorldPosition ).WithZ( 0 );
		if ( toT.LengthSquared > 0.01f )
			GameObject.WorldRotation = Rotation.LookAt( toT.Normal, Vector3.Up );

		if ( dist > CloseInRange )
		{
			_lastWish = toT.LengthSquared > 0.01f ? toT.Normal * CombatSpeed : Vector3.Zero;
			return _lastWish;
		}

		var cover = TryCoverWish( target, dist, focus );
		if ( cover is not null )
		{
			_lastWish = cover.Value;
			return _lastWish;
		}

		_lastWish = BuildStrafeWish( focus, toT, dist );
		return _lastWish;
	}

	protected override void OnCombatAction( GameObject target, float dist, Faction myFaction )
	{
		// Tir uniquement à distance "combat" et arme valide.
		var wpn = Weapon ?? Components.Get<NpcWeaponController>();
		if ( wpn is null || !wpn.IsValid ) return;
		if ( dist > CombatRange ) return;
		wpn.TryFireAt( target );
	}

	void OrientToWish( Vector3 wish )
	{
		if ( wish.LengthSquared > 4f )
		{
			GameObject.WorldRotation = Rotation.LookAt( wish.Normal, Vector3.Up );
		}
	}

	// ── Debug gizmos ──

	protected override void DrawGizmos()
	{
		if ( !DrawDebugGizmos ) return;

		if ( _lastWish.LengthSquared > 1f )
		{
			var disp = System.Math.Min( 400f, System.Math.Max( 60f, _lastWish.Length * 2.5f ) );
			Gizmo.Draw.Color = Color.Cyan.WithAlpha( 0.9f );
			Gizmo.Draw.Line( Vector3.Zero, WorldToGizmoLocal( WorldPosition + _lastWish.Normal * disp ) );
		}

		if ( State == AiState.Patrol && PatrolWaypoints is { Count: > 0 } )
		{
			var wp = PatrolWaypoints[ _patrolIndex % PatrolWaypoints.Count ];
			if ( wp is not null && wp.IsValid )
			{
				Gizmo.Draw.Color = Color.Magenta.WithAlpha( 0.8f );
				Gizmo.Draw.Line( Vector3.Zero, WorldToGizmoLocal( wp.WorldPosition ) );
			}
		}

		if ( State is AiState.Combat or AiState.Search or AiState.Suspect )
		{
			var lp = WorldToGizmoLocal( LastSeenEnemyPos );
			Gizmo.Draw.Color = Color.Red.WithAlpha( 0.6f );
			Gizmo.Draw.Line( lp + new Vector3( -16f, 0, -16f ), lp + new Vector3( 16f, 0, 16f ) );
			Gizmo.Draw.Line( lp + new Vector3( 16f, 0, -16f ), lp + new Vector3( -16f, 0, 16f ) );
		}

		if ( _currentCover is not null && _currentCover.IsValid )
		{
			Gizmo.Draw.Color = Color.Green.WithAlpha( 0.7f );
			var local = WorldToGizmoLocal( _currentCover.WorldPosition );
			Gizmo.Draw.Line( Vector3.Zero, local );
			Gizmo.Draw.LineBBox( BBox.FromPositionAndSize( local, new Vector3( 12, 12, 20 ) ) );
		}

		if ( AwarenessRange > 0f )
		{
			if ( _suspicion > 0f )
			{
				Gizmo.Draw.Color = Color.Yellow.WithAlpha( 0.15f + _suspicion * 0.4f );
				DrawCircleGizmo( AwarenessRange * 0.6f, 32 );
			}
			Gizmo.Draw.Color = Color.White.WithAlpha( 0.15f );
			DrawCircleGizmo( AwarenessRange, 24 );
		}
	}

	Vector3 WorldToGizmoLocal( Vector3 world ) => WorldTransform.PointToLocal( world );

	void DrawCircleGizmo( float radius, int segs )
	{
		Vector3? last = null;
		for ( int i = 0; i <= segs; i++ )
		{
			float ang = ( i / (float)segs ) * MathF.PI * 2f;
			var p = WorldToGizmoLocal( WorldPosition + new Vector3( MathF.Cos( ang ) * radius, MathF.Sin( ang ) * radius, 0 ) );
			if ( last.HasValue ) Gizmo.Draw.Line( last.Value, p );
			last = p;
		}
	}
}
