/*
 * A melee weapon that attacks by cloning SlashPrefab. The clone is parented to this object, placed
 * PawOffset units along the attack direction and faced that way. It is then linked back to this
 * weapon through Slash.setup and finally enabled. The cooldown resets after every call that passes
 * CanAttack, even if no slash is spawned.
 */
using Sandbox.Main.Prefabs.Game.Mobs.Shared.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Mobs.Weapons;

namespace Sandbox.Main.Prefabs.Game.Mobs.Weapons;

public class Paw : MeleeWeapon
{
	[Property, DefaultValue(80f)]
	public float PawOffset { get; set; } = 80f;

	[Property]
	public GameObject SlashPrefab { get; set; }

	public override void applyWeapon(Vector3 directionToAttack)
	{
		if (!CanAttack)
			return;

		// The cooldown reset below still runs when spawnPaw returns early.
		spawnPaw(directionToAttack);
		resetCooldown();
	}

	private void spawnPaw(Vector3 directionToAttack)
	{
		var attackDirection = directionToAttack;
		if (attackDirection.IsNearlyZero())
			return;

		var pawObject = createPawObject();
		if (pawObject is null)
			return;

		if (!configurePaw(pawObject, attackDirection))
			return;

		pawObject.Enabled = true;
	}

	private GameObject createPawObject()
	{
		if (SlashPrefab is null || !SlashPrefab.IsValid())
			return null;

		// The clone starts disabled so its position, rotation and Slash link are set before it
		// becomes active.
		return SlashPrefab.Clone(new CloneConfig { StartEnabled = false });
	}

	private bool configurePaw(GameObject pawObject, Vector3 direction)
	{
		var parent = GameObject;

		pawObject.Parent = parent;
		pawObject.LocalPosition = direction * PawOffset;
		pawObject.LocalRotation = Rotation.LookAt(direction, Vector3.Up);

		var slash = pawObject.Components.Get<Slash>(FindMode.EverythingInSelfAndDescendants);
		// Without a Slash the method returns false, so the clone is never enabled.
		if (slash is null)
			return false;

		slash.setup(this);
		return true;
	}
}
