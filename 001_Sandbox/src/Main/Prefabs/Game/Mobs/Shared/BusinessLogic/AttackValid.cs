/*
 * Restricts Attack to tagged targets. Each hit object is walked up its parent chain until an
 * object carries a tag from TagAttack, and that ancestor is what the base damage path receives.
 * Tags are tried in list order, and an empty or null list means nothing is attacked.
 */
using System.Collections.Generic;
using System.Linq;

namespace Sandbox.Main.Prefabs.Game.Mobs.Shared.BusinessLogic;

public class AttackValid : Attack
{
	[Property]
	public List<string> TagAttack { get; set; } = new List<string>();

	public override void attack( GameObject objectAttack )
	{
		GameObject validObjectAttack = getValidObjectAttack( objectAttack );
		if ( validObjectAttack == null )
		{
			return;
		}

		base.attack( validObjectAttack );
	}

	/// <summary>
	/// Calls base.attack directly, so each target is resolved once rather than a second time
	/// through the override.
	/// </summary>
	public override void attackList( IEnumerable<GameObject> objectAttacks )
	{
		foreach ( var objectAttack in objectAttacks )
		{
			GameObject validObjectAttack = getValidObjectAttack( objectAttack );
			if ( validObjectAttack != null )
			{
				base.attack( validObjectAttack );
			}
		}
	}

	protected GameObject getPlayerFrom( GameObject obj, string tag )
	{
		while ( obj != null && obj.IsValid() )
		{
			if ( obj.Tags.Has( tag ) )
			{
				return obj;
			}

			obj = obj.Parent;
		}

		return null;
	}

	public GameObject getValidObjectAttack( GameObject objectAttack )
	{
		if ( TagAttack == null || TagAttack.Count == 0 )
		{
			return null;
		}

		foreach ( var tag in TagAttack )
		{
			if ( string.IsNullOrWhiteSpace( tag ) )
			{
				continue;
			}

			var validObject = getPlayerFrom( objectAttack, tag );

			if ( validObject != null )
			{
				return validObject;
			}
		}

		return null;
	}

	protected void setTagAttack( IEnumerable<string> tagsAttack )
	{
		TagAttack = tagsAttack?.ToList() ?? new List<string>();
	}
}
