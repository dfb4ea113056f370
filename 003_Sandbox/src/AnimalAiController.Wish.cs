/*
 * Chooses the animal's movement wish by priority: flee straight away from a player it sees, else
 * follow a pending herd alert, else wander. Flight outlasts sight until FleeInertiaSeconds have
 * passed since it began.
 */
using Sandbox;

public sealed partial class AnimalAiController
{
	/// <summary>Fuite (joueur vu, panique, alerte du troupeau) sinon errance.</summary>
	private Vector3 ComputeWish()
	{
		var player = _cfg.FleeOnSeePlayer ? FindNearestPlayer( MathF.Max( _cfg.DetectionRange, PanicRange ) ) : null;
		// A player within PanicRange counts as seen whatever the facing or view cone, which is why
		// the search radius above takes the larger of the two ranges.
		var sees = player != null && ((player.WorldPosition - WorldPosition).Length <= PanicRange
			|| Perception.CanSee( Scene, WorldPosition, WorldRotation.Forward, GameObject, player.WorldPosition,
				_cfg.DetectionRange, _cfg.ViewHalfAngleDegrees, targetRoot: player ));

		if ( sees )
		{
			if ( !_fleeing ) _sinceFleeStart = 0f;
			_fleeing = true;
			_fleeSource = player;
			PublishHerdAlert( (WorldPosition - player.WorldPosition).WithZ( 0f ).Normal );
		}
		else if ( _fleeing && _sinceFleeStart > FleeInertiaSeconds )
		{
			_fleeing = false;
			_fleeSource = null;
		}

		if ( _fleeing && _fleeSource != null && _fleeSource.IsValid )
			return (WorldPosition - _fleeSource.WorldPosition).WithZ( 0f ).Normal * _cfg.FleeSpeed;

		if ( TryConsumeHerdAlert( out var fleeDir ) )
			return fleeDir * _cfg.FleeSpeed;

		return _movement.ComputeWanderWish( _cfg.WanderSpeed );
	}
}
