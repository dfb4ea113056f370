/*
 * Converts the eight workbench slots to and from one string for Sync. Slots are joined by ';', and
 * each is "·" when empty, "a|type|count" for ammo or "r|id|count" for a resource. Weapons are
 * written as "·", so they come back as empty slots. Decode leaves any short or unreadable part as
 * a null slot.
 */
using System;
using System.Text;

/// <summary>Sérialisation des slots établi (craft) pour Sync (host → clients).</summary>
public static class WorkbenchInventoryCodec
{
	public const int SlotCount = 8;

	public static string Encode( InventoryItem[] slots )
	{
		// A null or wrongly sized array gives eight dots with no ';' between them, which Decode
		// reads as one unreadable part, so every slot comes back null.
		if ( slots is null || slots.Length != SlotCount )
			return new string( '·', SlotCount );
		var sb = new StringBuilder( 64 );
		for ( var i = 0; i < SlotCount; i++ )
		{
			if ( i > 0 )
				sb.Append( ';' );
			sb.Append( EncodeOne( slots[i] ) );
		}
		return sb.ToString();
	}

	public static InventoryItem[] Decode( string blob )
	{
		var r = new InventoryItem[SlotCount];
		if ( string.IsNullOrEmpty( blob ) )
			return r;
		var parts = blob.Split( ';' );
		// Parts beyond the eighth are ignored, and slots without a part stay null.
		for ( var i = 0; i < SlotCount && i < parts.Length; i++ )
			r[i] = DecodeOne( parts[i] );
		return r;
	}

	private static string EncodeOne( InventoryItem it )
	{
		if ( it is null )
			return "·";
		if ( it.IsWeapon )
			return "·";
		if ( it.IsAmmo )
			return $"a|{(int)it.AmmoType.Value}|{it.AmmoCount}";
		if ( it.IsResource )
			return $"r|{it.ResourceId}|{it.ResourceCount}";
		return "·";
	}

	private static InventoryItem DecodeOne( string s )
	{
		if ( string.IsNullOrEmpty( s ) || s == "·" )
			return null;
		var parts = s.Split( '|' );
		if ( parts.Length < 2 )
			return null;
		if ( parts[0] == "r" && parts.Length >= 3 && int.TryParse( parts[2], out var rc ) )
		{
			var id = parts[1];
			return InventoryItem.FromResource( id, rc );
		}
		if ( parts[0] == "a" && parts.Length >= 3 && int.TryParse( parts[1], out var at ) && int.TryParse( parts[2], out var ac ) )
			return InventoryItem.FromAmmo( (AmmoType)at, ac );
		return null;
	}
}
