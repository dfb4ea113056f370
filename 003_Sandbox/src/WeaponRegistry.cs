/// <summary>Maps weapon IDs to prefabs. Place in scene; PlayerWeaponController uses it to spawn weapon visuals. Add one entry per weapon type (Pistol, Shotgun, AR, Sniper, etc.) so the player doesn't need N prefab properties.</summary>
public sealed class WeaponRegistry : Component
{
	public class WeaponRegistryEntry
	{
		[Property] public string WeaponId { get; set; }
		[Property] public GameObject Prefab { get; set; }
	}

	[Property] public List<WeaponRegistryEntry> Entries { get; set; }

	/// <summary>Returns the prefab for the given weapon id, or null if not found.</summary>
	public GameObject GetPrefab( string weaponId )
	{
		if ( string.IsNullOrEmpty( weaponId ) || Entries == null )
			return null;
		foreach ( var entry in Entries )
		{
			if ( entry?.WeaponId == weaponId && entry.Prefab != null && entry.Prefab.IsValid )
				return entry.Prefab;
		}
		return null;
	}
}
