/*
 * Resolves icon paths for inventory items and ground pickups, and builds inline CSS for slot
 * backgrounds. Item and pickup lookups both end in the resource icon lookup of GameItemCatalog;
 * ammo is first mapped to a resource id through PlayerInventory. Loaded textures are kept in a
 * cache keyed by path.
 */
using System.Collections.Generic;
using System;
using Sandbox;

/// <summary>Chemins d’icônes sous <code>ui/items/</code> (voir <code>Assets/ui/items</code>).</summary>
public static class ItemUiIcons
{
	/// <summary>
	/// Keys compare ignoring case, so two paths that differ only in letter case share one cached
	/// texture.
	/// </summary>
	static readonly Dictionary<string, Texture> TextureCache = new( StringComparer.OrdinalIgnoreCase );

	/// <summary>Style inline pour slot inventaire / coffre (fond + image optionnelle).</summary>
	public static string SlotInnerCss( string rgbaBackground, string iconPathOrNull )
	{
		// A null or empty icon path gives the background colour only, with no url() to a missing
		// image.
		if ( string.IsNullOrEmpty( iconPathOrNull ) )
			return $"background-color: {rgbaBackground};";
		return
			$"background-color: {rgbaBackground}; background-image: url( \"{iconPathOrNull}\" ); background-size: 70% 70%; background-position: center 36%; background-repeat: no-repeat;";
	}

	public static string TryGetIconPathForItem( InventoryItem item )
	{
		if ( item == null )
			return null;
		// Resources are checked before ammo; an ammo item with no AmmoType falls through to null.
		if ( item.IsResource )
			return TryGetResourceIconPath( item.ResourceId );
		if ( item.IsAmmo && item.AmmoType.HasValue )
			return TryGetIconPathForAmmoType( item.AmmoType.Value );
		return null;
	}

	public static string TryGetPickupIconPath( WorldPickup pickup )
	{
		if ( pickup == null || !pickup.IsValid )
			return null;
		if ( pickup.Kind == ItemGroundKind.Resource )
			return TryGetResourceIconPath( pickup.ResourceId );
		// The ordinal is checked against the defined AmmoType values first, so an out-of-range
		// number gives null instead of a meaningless cast.
		if ( pickup.Kind == ItemGroundKind.Ammo && Enum.IsDefined( typeof( AmmoType ), pickup.AmmoTypeOrdinal ) )
			return TryGetIconPathForAmmoType( (AmmoType)pickup.AmmoTypeOrdinal );
		return null;
	}

	/// <summary>Munitions : icône via le <code>ResourceItemDefinition</code> du resource id correspondant (<code>ammo_light</code>…).</summary>
	public static string TryGetIconPathForAmmoType( AmmoType type )
	{
		var rid = PlayerInventory.GetAmmoResourceId( type );
		if ( string.IsNullOrEmpty( rid ) )
			return null;
		return TryGetResourceIconPath( rid );
	}

	/// <summary>Texture pour <code>WorldPickupIconDisplay</code> (cache).</summary>
	public static Texture LoadTextureCached( string path )
	{
		if ( string.IsNullOrEmpty( path ) )
			return null;
		// A cached texture that is no longer valid is ignored, reloaded and its entry overwritten.
		if ( TextureCache.TryGetValue( path, out var t ) && t != null && t.IsValid )
			return t;
		var loaded = Texture.Load( path, true );
		// Failed loads are not cached, so a bad path is tried again on every call; the null or
		// invalid result is still returned to the caller.
		if ( loaded != null && loaded.IsValid )
			TextureCache[path] = loaded;
		return loaded;
	}

	public static string TryGetResourceIconPath( string resourceId ) => GameItemCatalog.TryGetResourceIconPath( resourceId );
}
