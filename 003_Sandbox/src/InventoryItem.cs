/*
 * Models one inventory stack whose kind (weapon, ammo or world resource) is told only by which
 * fields are set. The factories each fill one group, and the Is* properties read those fields
 * back. Nothing stops more than one group being set.
 */
using System;
using Sandbox;

/// <summary>
/// Single inventory stack. Weapon, ammo, or generic world resource (loot, bûches…).
/// </summary>
[Description( "Single inventory stack. Weapon, ammo, or generic world resource (loot, bûches…)." )]
public class InventoryItem
{
	[Description( "Weapon data when this item is a weapon; null for ammo." )]
	public WeaponData Weapon { get; set; }

	[Description( "Current rounds in the magazine (weapons only)." )]
	public int MagazineAmmo { get; set; }

	[Description( "Type de munitions (ammo items only)." )]
	public AmmoType? AmmoType { get; set; }

	[Description( "Nombre de balles dans ce stack (ammo items only)." )]
	public int AmmoCount { get; set; }

	[Description( "Identifiant ressource world (ex. " + "<code style=\"color: #DCDCDC; background-color: #111111; padding: 4px;\">log</code>" + ")." )]
	public string ResourceId { get; set; }

	[Description( "Quantité pour " + "<span style=\"color: #4EC9B0;\">InventoryItem</span>" + "." + "<span style=\"color: #DCDCDC;\">ResourceId</span>" + "." )]
	public int ResourceCount { get; set; }

	/// <summary>
	/// Returns null for a null weapon; otherwise the stack starts with a full magazine, e.g.
	/// capacity 30 gives MagazineAmmo 30.
	/// </summary>
	public static InventoryItem FromWeapon( WeaponData weapon )
	{
		if ( weapon == null ) return null;
		return new InventoryItem { Weapon = weapon, MagazineAmmo = weapon.MagazineCapacity };
	}

	/// <summary>
	/// Unlike the other factories it accepts any count, including zero or negative, and IsAmmo is
	/// still true for such a stack.
	/// </summary>
	public static InventoryItem FromAmmo( AmmoType type, int count )
	{
		return new InventoryItem { AmmoType = type, AmmoCount = count };
	}

	public static InventoryItem FromResource( string resourceId, int count )
	{
		// Rejects empty ids and non-positive counts, so every stack built here passes IsResource.
		if ( string.IsNullOrEmpty( resourceId ) || count <= 0 )
			return null;
		return new InventoryItem { ResourceId = resourceId, ResourceCount = count };
	}

	[Description( "Copie indépendante pour spawn au sol / RPC." )]
	public InventoryItem Clone()
	{
		return new InventoryItem
		{
			Weapon = Weapon,
			MagazineAmmo = MagazineAmmo,
			AmmoType = AmmoType,
			AmmoCount = AmmoCount,
			ResourceId = ResourceId,
			ResourceCount = ResourceCount
		};
	}

	public bool IsWeapon => Weapon != null;
	public bool IsAmmo => AmmoType.HasValue;
	public bool IsResource => !string.IsNullOrEmpty( ResourceId ) && ResourceCount > 0;
}
