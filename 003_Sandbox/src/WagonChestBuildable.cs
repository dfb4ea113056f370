using System;
using Sandbox;

/// <summary>
/// Coffre en bois posé sur un wagon : 21 emplacements (3 × 7, armes comprises), ouverts dans le HUD inventaire.
/// </summary>
[Title( "Wagon Chest" )]
public sealed class WagonChestBuildable : InteractableBase
{
	/// <summary>Contenu du coffre encodé (host → clients).</summary>
	[Sync( SyncFlags.FromHost )] public string ChestStateBlob { get; set; } = "";

	/// <summary>Le panneau coffre du HUD se ferme au-delà de cette distance.</summary>
	[Property] public float ChestUiAutoCloseDistance { get; set; } = 300f;

	public override string InteractLabel => throw new NotImplementedException();

	public override void Interact( GameObject interactor ) => throw new NotImplementedException();

	public InventoryItem GetSlotForUi( int index ) => throw new NotImplementedException();

	public void HostDrainAllSlotsAsPickups( Vector3 worldOrigin, ref int scatterIndex ) => throw new NotImplementedException();

	[Rpc.Host( NetFlags.Reliable )]
	public void RpcHostChestInternalMove( int fromChestSlot, int toChestSlot ) => throw new NotImplementedException();

	[Rpc.Host( NetFlags.Reliable )]
	public void RpcHostChestToPlayerInv( int chestSlot, int inventorySlot ) => throw new NotImplementedException();

	[Rpc.Host( NetFlags.Reliable )]
	public void RpcHostSwapChestAndPlayerInv( int chestSlot, int inventorySlot ) => throw new NotImplementedException();

	[Rpc.Host( NetFlags.Reliable )]
	public void RpcHostPlayerInvToChest( int inventorySlot, int chestSlot ) => throw new NotImplementedException();
}
