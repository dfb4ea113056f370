using Sandbox;
using TheFirstSpark.AI;

public sealed partial class HumanNpcBrain
{
	/// <summary>
	/// Suspicion : la vue (frontale, ou périphérique si <see cref="PeripheralBuildsSuspicion"/>) la fait monter, plus vite
	/// quand la cible est dans le tiers central du champ ; sinon elle redescend. Conscience = omni très proche, suspicion
	/// pleine, ou vue frontale quand le NPC est déjà en combat / recherche.
	/// </summary>
	protected override void UpdatePersonalAwareness( GameObject target, float dist, out bool isAware )
	{
		_lastTargetDist = dist;
		var pos = target.WorldPosition;
		var forward = WorldRotation.Forward;
		var close = Perception.CanSeeIgnoringFacing( Scene, WorldPosition, GameObject, pos, CloseOmniRange, targetRoot: target );
		var frontal = Perception.CanSee( Scene, WorldPosition, forward, GameObject, pos, AwarenessRange, ViewHalfAngle, targetRoot: target );
		var peripheral = !frontal && PeripheralBuildsSuspicion
			&& Perception.CanSee( Scene, WorldPosition, forward, GameObject, pos, PeripheralRange, PeripheralHalfAngle, targetRoot: target );

		if ( frontal || peripheral )
		{
			var rate = Perception.IsInHorizontalCone( forward, pos - WorldPosition, ViewHalfAngle / 3f ) ? SuspicionBuildFastRate : SuspicionBuildRate;
			_suspicion = MathF.Min( 1f, _suspicion + rate * Time.Delta );
		}
		else
		{
			_suspicion = MathF.Max( 0f, _suspicion - SuspicionDecayRate * Time.Delta );
		}

		isAware = close || _suspicion >= 1f || frontal && State is AiState.Combat or AiState.Search;
	}

	/// <summary>Wish vers le meilleur <see cref="CoverPoint"/>, ou null s’il n’y en a pas d’utile.</summary>
	Vector3? TryCoverWish( GameObject target, float dist, Vector3 focus )
	{
		if ( _coverCache is null || _sinceCoverRefresh > CoverSearchInterval )
		{
			_coverCache = Scene.GetAllComponents<CoverPoint>().ToList();
			_sinceCoverRefresh = 0f;
		}

		if ( _currentCover is not { IsValid: true } || _sinceLastCoverSearch > CoverSearchInterval )
		{
			var candidates = _coverCache
				.Where( c => c.IsValid && c.Available && (c.WorldPosition - WorldPosition).Length <= CoverMaxDistance )
				.Select( c => c.GameObject ).ToList();
			_currentCover = HumanNpcTactical.PickBestCover( Scene, WorldPosition, candidates, focus, GameObject, target, _salt );
			_sinceLastCoverSearch = 0f;
		}

		if ( _currentCover is null ) return null;

		// Arrivé : on tient la position et on tire depuis la couverture.
		var toCover = (_currentCover.WorldPosition - WorldPosition).WithZ( 0 );
		return toCover.Length > CoverArriveDistance ? toCover.Normal * CombatSpeed : Vector3.Zero;
	}

	/// <summary>Pas chassés de <see cref="StrafeRadius"/> sur le côté (qui change toutes les <see cref="StrafeFlipInterval"/> s), en reculant sous <see cref="StrafeMinRange"/>.</summary>
	Vector3 BuildStrafeWish( Vector3 focus, Vector3 toTargetFlat, float dist )
	{
		if ( _sinceLastStrafeFlip > StrafeFlipInterval )
		{
			_strafeSide = -_strafeSide;
			_sinceLastStrafeFlip = 0f;
		}

		if ( toTargetFlat.LengthSquared < 0.01f ) return Vector3.Zero;
		var dir = toTargetFlat.Normal;
		var side = new Vector3( -dir.y, dir.x, 0f ) * _strafeSide;
		var goal = focus - dir * MathF.Max( dist, StrafeMinRange ) + side * StrafeRadius;
		return (goal - WorldPosition).WithZ( 0 ).Normal * CombatSpeed;
	}
}
