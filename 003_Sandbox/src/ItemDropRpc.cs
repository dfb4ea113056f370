/*
 * Flattens an inventory item into primitive fields and spawns it as a ground pickup in front of
 * the dropping player. Offline or on the host it spawns directly; otherwise the fields go through
 * a host RPC, which finds the caller's own controller and rebuilds the item with GroundItemCodec.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sandbox;

/// <summary>
/// Client → host : spawn d’un pickup au sol (l’inventaire est déjà mis à jour côté client).
/// </summary>
[Description( "Client → host : spawn d’un pickup au sol (l’inventaire est déjà mis à jour côté client)." )]
public static class ItemDropRpc
{
	/// <returns>False si l’item est vide ou impossible à sérialiser.</returns>
	public static bool TryEncode( InventoryItem item, out byte kind, out string weaponId, out int mag, out int ammoOrd, out int ammoCnt, out string resId, out int resCnt )
	{
		// Every out value is reset first so a false return still leaves defined values; kind 0
		// means weapon, 1 ammo and 2 resource.
		kind = 0;
		weaponId = "";
		mag = 0;
		ammoOrd = 0;
		ammoCnt = 0;
		resId = "";
		resCnt = 0;
		if ( item == null )
			return false;
		// Checked in weapon, ammo, resource order, so an item with several groups set is encoded
		// as its first match only.
		if ( item.IsWeapon )
		{
			if ( string.IsNullOrEmpty( item.Weapon?.Id ) )
				return false;
			kind = 0;
			weaponId = item.Weapon.Id;
			mag = item.MagazineAmmo;
			return true;
		}
		if ( item.IsAmmo )
		{
			kind = 1;
			ammoOrd = (int)item.AmmoType.Value;
			ammoCnt = item.AmmoCount;
			// An ammo stack with a zero or negative count is filled in but reported as not
			// droppable.
			return ammoCnt > 0;
		}
		if ( item.IsResource )
		{
			kind = 2;
			resId = item.ResourceId ?? "";
			resCnt = item.ResourceCount;
			return !string.IsNullOrEmpty( resId ) && resCnt > 0;
		}
		return false;
	}

	[Rpc.Host( NetFlags.Reliable )]
	public static void HostSpawnDroppedPickup( byte kind, string weaponId, int mag, int ammoOrd, int ammoCnt, string resId, int resCnt )
	{
		if ( !Networking.IsHost ) return;

		var caller = Rpc.Caller;
		if ( caller == null ) return;

		// Must not use first PlayerController in the merged scene — owner must match Rpc.Caller.
		var scenes = new List<Scene>();
		// Searches the active scene, then the GameManager's scene if it differs, never adding the
		// same scene twice.
		if ( Game.ActiveScene != null )
			scenes.Add( Game.ActiveScene );
		var gm = Game.ActiveScene?.GetAllComponents<GameManager>().FirstOrDefault();
		if ( gm?.Scene != null && !scenes.Contains( gm.Scene ) )
			scenes.Add( gm.Scene );

		PlayerController pc = null;
		foreach ( var scene in scenes )
		{
			pc = scene.GetAllComponents<PlayerController>().FirstOrDefault( p => p.Network.Owner == caller );
			if ( pc != null ) break;
		}
		if ( pc == null ) return;

		var item = GroundItemCodec.FromParts( kind, weaponId ?? "", mag, ammoOrd, ammoCnt, resId ?? "", resCnt );
		if ( item == null ) return;

		WorldPickupSpawner.SpawnInFrontOfPlayer( pc, item, 55f, 12f );
	}

	[Description( "Spawn un pickup au sol près du joueur (même logique que le drop manuel depuis le HUD)." )]
	public static void RequestSpawnPickupNearPlayer( PlayerController pc, InventoryItem item )
	{
		if ( pc == null || !pc.IsValid || item == null ) return;
		if ( !TryEncode( item, out var kind, out var weaponId, out var mag, out var ammoOrd, out var ammoCnt, out var resId, out var resCnt ) )
			return;

		// Offline or on the host the pickup is spawned locally from a new InventoryItem made by
		// Clone, not from the caller's instance.
		if ( !Networking.IsActive || Networking.IsHost )
		{
			WorldPickupSpawner.SpawnInFrontOfPlayer( pc, item.Clone(), 55f, 12f );
			return;
		}

		HostSpawnDroppedPickup( kind, weaponId, mag, ammoOrd, ammoCnt, resId, resCnt );
	}
}
