/*
 * Rolls loot entries into inventory stacks. Each entry gets its own chance roll and a uniform
 * count between its bounds, then is split by kind: resources by ResourceStackLimits, ammo by
 * AmmoStackCap, weapons one item per unit.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Tirage commun coffres / cadavres : mêmes lignes ChestLootRollEntry que ChestLootTable.
/// </summary>
[Description( "Tirage commun coffres / cadavres : mêmes lignes " + "<span style=\"color: #4EC9B0;\">ChestLootRollEntry</span>" + " que " + "<span style=\"color: #4EC9B0;\">ChestLootTable</span>" + "." )]
public static class LootTableRoller
{
	/// <summary>Une MunitionBox ne dépasse jamais ce nombre de balles (hard cap per spawned stack).</summary>
	private const int AmmoStackCap = 120;

	[Description( "Chaque ligne est un tirage indépendant (probabilité 0–100 %, min/max quantité)." )]
	public static List<InventoryItem> RollLootStacks( IReadOnlyList<ChestLootRollEntry> entries )
	{
		var list = new List<InventoryItem>();
		if ( entries == null ) return list;
		foreach ( var e in entries )
		{
			if ( e == null || e.SpawnChancePercent <= 0f ) continue;
			// NextSingle is in [0,1), so scaled to [0,100) a 25 percent entry passes only on rolls
			// below 25, and a 100 percent entry always passes.
			if ( Random.Shared.NextSingle() * 100f >= e.SpawnChancePercent ) continue;

			// Reversed bounds are swapped; e.g. min 5, max 2 gives 2 plus Next(4), a total of 2 to
			// 5.
			int min = Math.Min( e.MinCount, e.MaxCount );
			int max = Math.Max( e.MinCount, e.MaxCount );
			int total = min + (max > min ? Random.Shared.Next( max - min + 1 ) : 0);
			if ( total <= 0 ) continue;

			switch ( e.Kind )
			{
				case ChestLootItemKind.Resource:
				{
					var resId = e.ResourceId?.Trim() ?? "";
					if ( string.IsNullOrEmpty( resId ) ) continue;
					AppendResourceStacks( list, resId, total );
					break;
				}
				case ChestLootItemKind.Ammo:
					AppendAmmoStacks( list, e.AmmoType, total );
					break;
				case ChestLootItemKind.Weapon:
				{
					var wid = e.WeaponId?.Trim() ?? "";
					if ( string.IsNullOrEmpty( wid ) ) continue;
					AppendWeaponStacks( list, wid, total );
					break;
				}
			}
		}
		return list;
	}

	static void AppendResourceStacks( List<InventoryItem> list, string resourceId, int total )
	{
		int maxStack = ResourceStackLimits.GetMaxStack( resourceId );
		// int.MaxValue counts as no limit, so the whole total becomes one stack.
		if ( maxStack == int.MaxValue )
		{
			var item = InventoryItem.FromResource( resourceId, total );
			if ( item != null ) list.Add( item );
			return;
		}
		int remaining = total;
		while ( remaining > 0 )
		{
			int sz = Math.Min( maxStack, remaining );
			var item = InventoryItem.FromResource( resourceId, sz );
			if ( item != null ) list.Add( item );
			remaining -= sz;
		}
	}

	static void AppendAmmoStacks( List<InventoryItem> list, AmmoType ammoType, int total )
	{
		int remaining = total;
		while ( remaining > 0 )
		{
			// Splits into full stacks then a remainder, e.g. 250 rounds gives 120, 120 and 10.
			int sz = Math.Min( AmmoStackCap, remaining );
			list.Add( InventoryItem.FromAmmo( ammoType, sz ) );
			remaining -= sz;
		}
	}

	static void AppendWeaponStacks( List<InventoryItem> list, string weaponId, int total )
	{
		var data = WeaponData.GetById( weaponId );
		// An unknown weapon id skips the entry with only a warning.
		if ( data == null )
		{
			Log.Warning( $"[LootTableRoller] Arme inconnue dans loot table : '{weaponId}' (voir Assets/config/weapons.json)." );
			return;
		}
		for ( int i = 0; i < total; i++ )
		{
			// Each weapon is its own item with a full magazine, so a total of 3 adds three
			// entries.
			var item = InventoryItem.FromWeapon( data );
			if ( item != null ) list.Add( item );
		}
	}
}
