/*
 * Moves a physics body across the horizontal plane toward the first object tagged player, and
 * damages that player's Health on contact. Both movement and attacks halt while GameplayPause is
 * active for the scene. A hit on any child of the player counts, because the parent chain is
 * searched for the tag.
 */
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;

public partial class Mob : Component, Component.ICollisionListener
{
	[Property]
	public float Speed { get; set; } = 100f;

	[Property]
	public float AttackPower { get; set; } = 10f;

	[Property]
	public float AttackInterval { get; set; } = 1f;

	[Sandbox.RequireComponent]
	public Rigidbody Rigidbody { get; private set; }

	[Sandbox.RequireComponent]
	public BoxCollider BoxCollider { get; private set; }

	private GameObject player;
	private TimeSince lastAttack;

	protected override void OnStart()
	{
		// This enables OnCollisionUpdate, so a mob pressed against the player keeps attacking and
		// not only on first touch.
		Rigidbody.CollisionUpdateEventsEnabled = true;

		foreach ( var obj in Scene.FindAllWithTag( "player" ) ) {
			player = obj;
			break;
		}
	}

	protected override void OnFixedUpdate()
	{
		if ( GameplayPause.IsActive( Scene ) ) {
			Rigidbody.Velocity = Vector3.Zero;
			return;
		}

		move();
	}

	public void OnCollisionStart( Collision collision )
	{
		if ( GameplayPause.IsActive( Scene ) )
			return;

		tryAttack( collision.Other );
	}

	public void OnCollisionUpdate( Collision collision )
	{
		if ( GameplayPause.IsActive( Scene ) )
			return;

		tryAttack( collision.Other );
	}

	/// <summary>
	/// Hits the player's Health with AttackPower, at most once per AttackInterval.
	/// </summary>
	private void tryAttack( CollisionSource other )
	{
		// With an interval of 1, a contact 0.4 seconds after the last hit is ignored and does not
		// reset the timer.
		if ( lastAttack < AttackInterval )
			return;

		var health = getPlayerFrom( other.GameObject )?.Components.Get<Health>( FindMode.EverythingInSelfAndDescendants );
		if ( health is null )
			return;

		health.damage( AttackPower, GameObject );
		lastAttack = 0f;
	}

	private GameObject getPlayerFrom( GameObject obj )
	{
		while ( obj is not null && obj.IsValid() ) {
			if ( obj.Tags.Has( "player" ) )
				return obj;

			obj = obj.Parent;
		}

		return null;
	}

	private void move()
	{
		// Stopping within 1 unit keeps Direction from normalizing a near-zero vector.
		if ( DistanceToTarget >= 1f ) {
			Rigidbody.Velocity = Direction * Speed;
		}
		else {
			Rigidbody.Velocity = Vector3.Zero;
		}
	}

	private Vector3 Direction
	{
		get
		{
			var targetDirection = TargetPos - LocalPosition;
			// Zeroing z keeps movement horizontal, so a height difference never affects direction
			// or distance.
			targetDirection.z = 0f;
			return targetDirection.Normal;
		}
	}

	private float DistanceToTarget
	{
		get
		{
			var targetDirection = TargetPos - LocalPosition;
			targetDirection.z = 0f;
			return targetDirection.Length;
		}
	}

	private Vector3 TargetPos
	{
		get
		{
			// With no valid player, the target is the origin, so the mob heads there.
			if ( player is null || !player.IsValid() )
				return Vector3.Zero;

			var playerPos = player.WorldPosition;
			return new Vector3( playerPos.x, playerPos.y, 0f );
		}
	}
}
