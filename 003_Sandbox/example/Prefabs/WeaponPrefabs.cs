using Sandbox003.Example.Scenes;

namespace Sandbox003.Example.Prefabs;

/// <summary>
/// The weapons' prefabs (disabled roots that the player's weapon controller clones under its "Weapon" holder): a
/// placeholder model each, with a child "MuzzlePoint" at the weapon's tip where shots leave; and the registry that maps
/// the weapon ids to them.
/// </summary>
public static class WeaponPrefabs
{
	public static WeaponRegistry BuildRegistry()
	{
		var registry = GameScenes.Object( "WeaponRegistry" ).Components.Create<WeaponRegistry>();
		registry.Entries = [];
		foreach ( var (id, length) in new[] { ("Pistol", 24f), ("Shotgun", 48f), ("AR", 56f), ("Sniper", 72f), ("Axe", 40f), ("Bow", 16f) } )
			registry.Entries.Add( new WeaponRegistry.WeaponRegistryEntry { WeaponId = id, Prefab = Build( id, length ) } );
		return registry;
	}

	private static GameObject Build( string id, float length )
	{
		var root = GameScenes.Object( $"Weapon_{id}", enabled: false );
		GameScenes.Model( root, new Color( 0.3f, 0.3f, 0.3f ) );
		GameScenes.Object( "MuzzlePoint", root, new Vector3( length, 0f, 0f ) );
		return root;
	}
}
