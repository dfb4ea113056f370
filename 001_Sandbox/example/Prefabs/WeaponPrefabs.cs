using Sandbox.Main.Prefabs.Game.Mobs.Weapons;
using Sandbox001.Example.Scenes;

namespace Sandbox001.Example.Prefabs;

/// <summary>The weapons' prefabs: disabled roots of the game scene.</summary>
public static class WeaponPrefabs
{
	/// <summary>
	/// One slash: a short-lived trigger box that hurts what its weapon's tags name. The box is a child, as the
	/// slash ends by destroying its parent, the root that its weapon placed 80 out; it reaches back to the
	/// wielder, so it also hits what he stands on (bodies do not push each other apart in the stand-in).
	/// </summary>
	public static GameObject Slash()
	{
		var slash = GameScenes.Object( "Slash", enabled: false );
		var hitbox = GameScenes.Object( "Hitbox", slash );
		var trigger = hitbox.Components.Create<BoxCollider>();
		trigger.IsTrigger = true;
		trigger.Scale = new Vector3( 160f, 100f, 60f );
		hitbox.Components.Create<Slash>();
		return slash;
	}

	/// <summary>One spit of acid: a root that goes as a whole, holding the flying drop with its trigger.</summary>
	public static GameObject Acid()
	{
		var acid = GameScenes.Object( "Acid", enabled: false );
		var drop = GameScenes.Object( "Drop", acid );
		drop.Components.Create<Rigidbody>();
		var trigger = drop.Components.Create<SphereCollider>();
		trigger.IsTrigger = true;
		trigger.Radius = 16f;
		drop.Components.Create<Acid>();
		return acid;
	}
}
