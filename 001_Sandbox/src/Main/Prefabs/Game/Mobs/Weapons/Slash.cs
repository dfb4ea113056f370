/*
 * A trigger hitbox that reports each valid target once to the AttackValid passed to setup. OnStart
 * makes the required BoxCollider a trigger and schedules the parent's removal after Lifetime
 * seconds. Colliders that enter while gameplay is paused are ignored. Other colliders are filtered
 * through getValidObjectAttack, and each accepted target is sent alone to attackList.
 */
using System;
using System.Collections.Generic;
using Sandbox.Main.Prefabs.Game.Mobs.Shared.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Mobs.Weapons;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;

namespace Sandbox.Main.Prefabs.Game.Mobs.Weapons;

public class Slash : Component, Component.ITriggerListener
{
	[RequireComponent] public BoxCollider BoxCollider { get; private set; }
	[Property, DefaultValue(0.4f)] public float Lifetime { get; set; } = 0.4f;

	public void OnTriggerEnter(Collider other)
	{
		if (GameplayPause.IsActive(Scene))
			return;

		tryAttack(other);
	}

	protected override void OnStart()
	{
		// Without a collider no trigger is set up and no removal is scheduled.
		if (BoxCollider is null)
			return;

		BoxCollider.IsTrigger = true;
		scheduleDestroy();
	}

	public void setup(AttackValid mobAttack)
	{
		this.mobAttack = mobAttack;
	}

	private void tryAttack(Collider other)
	{
		if (mobAttack is null || other is null)
			return;

		var validTarget = mobAttack.getValidObjectAttack(other.GameObject);
		// The set keeps a target that leaves and re-enters from being hit twice by the same slash.
		if (validTarget is null || attackedTargets.Contains(validTarget))
			return;

		attackedTargets.Add(validTarget);
		mobAttack.attackList(new List<GameObject> { validTarget });
	}

	private void scheduleDestroy()
	{
		Invoke(Lifetime, () =>
		{
			if (!GameObject.IsValid())
				return;

			// Destroys this object's parent rather than this object itself.
			var pawObject = GameObject.Parent;
			if (!pawObject.IsValid())
				return;

			pawObject.Destroy();
		});
	}

	private AttackValid mobAttack;
	private readonly HashSet<GameObject> attackedTargets = new();
}
