using System;
using System.Collections.Generic;
using System.Linq;
using Sandbox;

/// <summary>
/// Coffre en bois posé sur un wagon : 21 emplacements (3 × 7, armes comprises), ouverts dans le HUD inventaire.
/// </summary>
[Title( "Wagon Chest" )]
public sealed class WagonChestBuildable : InteractableBase
{
	public const int SlotCount = 21;

	/// <summary>Contenu du coffre encodé (host → clients).</summary>
	[Sync( SyncFlags.FromHost )] public string ChestStateBlob { get; set; } = "";

	/// <summary>Le panneau coffre du HUD se ferme au-delà de cette distance.</summary>
	[Property] public float ChestUiAutoCloseDistance { get; set; } = 300f;

	/// <summary>Host : le contenu ; client : décodé de <see cref="ChestStateBlob"/> à chaque changement.</summary>
	private InventoryItem[] _slots = new InventoryItem[SlotCount];
	private string _decodedBlob = "";

	public override string InteractLabel => "Ouvrir";

	public override void Interact( GameObject interactor ) => HUDHelper.OpenChestStorageUi( this );

	public InventoryItem GetSlotForUi( int index )
	{
		if ( !GameNetworkAuthority.IsOfflineOrHost && _decodedBlob != ChestStateBlob )
		{
			_decodedBlob = ChestStateBlob;
			var parts = (ChestStateBlob ?? "").Split( ';' );
			for ( var i = 0; i < SlotCount; i++ )
				_slots[i] = i < parts.Length ? DecodeSlot( parts[i] ) : null;
		}
		return index >= 0 && index < SlotCount ? _slots[index] : null;
	}

	/// <summary>Host : pose les piles dans les premiers emplacements vides (loot d'un coffre du monde).</summary>
	public void HostFillEmptySlots( IEnumerable<InventoryItem> items )
	{
		foreach ( var item in items )
		{
			var i = Array.IndexOf( _slots, null );
			if ( i < 0 )
				break;
			_slots[i] = item;
		}
		HostSyncBlob();
	}

	/// <summary>Host : tout le contenu tombe au sol autour de <paramref name="worldOrigin"/> (destruction du coffre).</summary>
	public void HostDrainAllSlotsAsPickups( Vector3 worldOrigin, ref int scatterIndex )
	{
		for ( var i = 0; i < SlotCount; i++ )
		{
			if ( _slots[i] is not null )
				WagonBuildDestructionDrops.SpawnInventoryItemScatter( Scene, worldOrigin, ref scatterIndex, _slots[i] );
			_slots[i] = null;
		}
		HostSyncBlob();
	}

	[Rpc.Host( NetFlags.Reliable )]
	public void RpcHostChestInternalMove( int fromChestSlot, int toChestSlot ) => HostMove( _slots, fromChestSlot, _slots, toChestSlot );

	[Rpc.Host( NetFlags.Reliable )]
	public void RpcHostChestToPlayerInv( int chestSlot, int inventorySlot ) => HostMove( _slots, chestSlot, CallerInventorySlots(), inventorySlot );

	[Rpc.Host( NetFlags.Reliable )]
	public void RpcHostSwapChestAndPlayerInv( int chestSlot, int inventorySlot ) => HostMove( _slots, chestSlot, CallerInventorySlots(), inventorySlot );

	[Rpc.Host( NetFlags.Reliable )]
	public void RpcHostPlayerInvToChest( int inventorySlot, int chestSlot ) => HostMove( CallerInventorySlots(), inventorySlot, _slots, chestSlot );

	private IList<InventoryItem> CallerInventorySlots() => PlayerInventory.SlotsOfCaller( Scene );

	private void HostMove( IList<InventoryItem> from, int fromIndex, IList<InventoryItem> to, int toIndex )
	{
		if ( GameNetworkAuthority.IsOfflineOrHost && PlayerInventory.MoveBetweenSlots( from, fromIndex, to, toIndex ) )
			HostSyncBlob();
	}

	/// <summary>Un emplacement par ligne « ; » : champs de <see cref="ItemDropRpc.TryEncode"/> séparés par « | », vide = rien.</summary>
	private void HostSyncBlob()
	{
		ChestStateBlob = string.Join( ";", _slots.Select( it =>
			ItemDropRpc.TryEncode( it, out var kind, out var weaponId, out var mag, out var ammoOrd, out var ammoCnt, out var resId, out var resCnt )
				? $"{kind}|{weaponId}|{mag}|{ammoOrd}|{ammoCnt}|{resId}|{resCnt}"
				: "" ) );
	}

	private static InventoryItem DecodeSlot( string s )
	{
		var p = s.Split( '|' );
		if ( p.Length < 7 || !byte.TryParse( p[0], out var kind ) )
			return null;
		int.TryParse( p[2], out var mag );
		int.TryParse( p[3], out var ammoOrd );
		int.TryParse( p[4], out var ammoCnt );
		int.TryParse( p[6], out var resCnt );
		return GroundItemCodec.FromParts( kind, p[1], mag, ammoOrd, ammoCnt, p[5], resCnt );
	}
}
