/*
 * Rebuilds an inventory item from the flat fields of a ground or RPC payload, reading only the
 * fields that belong to the kind byte. It returns null for an undefined kind, an unknown weapon,
 * an undefined ammo type or a non-positive ammo count.
 */
using System;

/// <summary>Reconstruit un <see cref="InventoryItem"/> depuis un payload sol / RPC.</summary>
public static class GroundItemCodec
{
	public static InventoryItem FromParts( byte kindByte, string weaponId, int magazineAmmo, int ammoTypeOrdinal, int ammoCount,
		string resourceId, int resourceCount )
	{
		if ( !Enum.IsDefined( typeof(ItemGroundKind), kindByte ) )
		{
			return null;
		}

		var k = (ItemGroundKind)kindByte;
		switch ( k )
		{
			case ItemGroundKind.Weapon:
			{
				var w = WeaponData.GetById( weaponId );
				if ( w == null )
				{
					return null;
				}

				var inv = InventoryItem.FromWeapon( w );
				if ( inv != null )
				{
					// The magazine is clamped to the range 0 to max(1, 2 × capacity): with a
					// capacity of 12, a value of 99 becomes 24.
					inv.MagazineAmmo = Math.Clamp( magazineAmmo, 0, Math.Max( 1, w.MagazineCapacity * 2 ) );
				}

				return inv;
			}
			case ItemGroundKind.Ammo:
			{
				if ( !Enum.IsDefined( typeof(AmmoType), ammoTypeOrdinal ) || ammoCount <= 0 )
				{
					return null;
				}

				return InventoryItem.FromAmmo( (AmmoType)ammoTypeOrdinal, ammoCount );
			}
			case ItemGroundKind.Resource:
				return InventoryItem.FromResource( resourceId, resourceCount );
			default:
				return null;
		}
	}
}
