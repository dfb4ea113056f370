/*
 * Attacks the player on every fixed update while gameplay is not paused and the player is within
 * AttackRange. The player is found once at start as the first object tagged "player". Range and
 * direction ignore height. The flattened direction is passed to the inherited weaponHit.
 */
using Sandbox;
using Sandbox.Main.Prefabs.Game.Mobs.Shared.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;

namespace Sandbox.Main.Prefabs.Game.Mobs.Hodun.BusinessLogic;

public class HodunAttack : MobWeaponAttack, Sandbox.Internal.IFixedUpdateSubscriber
{
	[Property, DefaultValue(150f)]
	public float AttackRange { get; set; } = 150f;

	protected override void OnStart()
	{
		base.OnStart();

		// Only the first tagged object is kept. With none, player stays null and tryAttack does
		// nothing.
		foreach (var gameObject in Scene.FindAllWithTag("player"))
		{
			player = gameObject;
			return;
		}
	}

	protected override void OnFixedUpdate()
	{
		if (GameplayPause.IsActive(Scene))
			return;

		tryAttack();
	}

	private void tryAttack()
	{
		if (player is null || !player.IsValid())
			return;

		if (DistanceToPlayer > AttackRange)
			return;

		weaponHit(DirectionToPlayer);
	}

	private float DistanceToPlayer
	{
		get
		{
			// Height difference is ignored, so a player above or below still counts as in range.
			var direction = player.WorldPosition - WorldPosition;
			direction.z = 0f;

			return direction.Length;
		}
	}

	private Vector3 DirectionToPlayer
	{
		get
		{
			var direction = player.WorldPosition - WorldPosition;
			direction.z = 0f;

			if (direction.IsNearlyZero())
				return Vector3.Zero;

			return direction.Normal;
		}
	}

	private GameObject player;
}
