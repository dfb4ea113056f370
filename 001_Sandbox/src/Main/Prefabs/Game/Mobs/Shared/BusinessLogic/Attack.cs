/*
 * Deals AttackPower damage to a target's Health, which may sit on the target or any descendant.
 * Invalid targets and an active cutscene pause are skipped. A successful hit is then reported to
 * MobVisualState, while a target without Health takes nothing and triggers no report.
 */
using System.Collections.Generic;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;

namespace Sandbox.Main.Prefabs.Game.Mobs.Shared.BusinessLogic;

public class Attack : Component, IAttack
{
	[Property, DefaultValue( 10f )]
	public float AttackPower { get; set; } = 10;

	public virtual void attack( GameObject objectAttack )
	{
		if ( objectAttack == null || !objectAttack.IsValid() )
		{
			return;
		}

		if ( CutscenePause.IsActive( Scene ) )
		{
			return;
		}

		var healthAttack = objectAttack.Components.Get<Health>( FindMode.EverythingInSelfAndDescendants );

		if ( healthAttack != null )
		{
			healthAttack.damage( AttackPower, GameObject );
			registerMobAttack( objectAttack );
		}
	}

	public virtual void attackList( IEnumerable<GameObject> objectAttacks )
	{
		foreach ( var objectAttack in objectAttacks )
		{
			attack( objectAttack );
		}
	}

	protected void registerMobAttack( GameObject objectAttack )
	{
		var direction = objectAttack.WorldPosition - WorldPosition;
		// Flattening to the ground plane: a target offset of (3, 0, 2) is reported as (3, 0, 0).
		direction.z = 0f;

		MobVisualState.tryRegisterAttack( GameObject, direction );
	}
}
