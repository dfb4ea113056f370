using Sandbox.Main.Prefabs.Game.Mobs.Weapons;
using Sandbox001.Example.Scenes;

namespace Sandbox001.Example.Prefabs;

/// <summary>The weapons' prefabs: disabled roots of the game scene.</summary>
public static class WeaponPrefabs
{
	/// <summary>One slash: a short-lived trigger box that hurts what its weapon's tags name.</summary>
	public static GameObject Slash()
	{
		var slash = GameScenes.Object( "Slash", enabled: false );
		slash.Components.Create<BoxCollider>().Scale = new Vector3( 100f, 100f, 60f );
		slash.Components.Create<Slash>();
		return slash;
	}
}
