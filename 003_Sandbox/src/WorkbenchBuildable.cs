using System;
using System.Collections.Generic;
using Sandbox;

/// <summary>
/// Établi posé sur un wagon : stockage de 8 emplacements (dépôt des <see cref="WorldPickup"/> par le volume
/// <see cref="WorkbenchDepositVolume"/>), craft des recettes de <see cref="WorkbenchRecipeCatalog"/>.
/// </summary>
[Title( "Workbench" )]
public sealed class WorkbenchBuildable : InteractableBase
{
	/// <summary>Recettes pilotées par le réseau (RPC {0,1,2}) : nom en minuscules = id JSON (trame, plan, etc.).</summary>
	public enum CraftRecipeId
	{
		Trame,
		Plan,
	}

	/// <summary>Emplacements d’établi encodés par <see cref="WorkbenchInventoryCodec"/> (host → clients).</summary>
	[Sync( SyncFlags.FromHost )] public string StagingBlob { get; set; } = "";

	/// <summary>Le panneau établi du HUD se ferme au-delà de cette distance.</summary>
	[Property] public float BenchUiAutoCloseDistance { get; set; } = 300f;

	public override string InteractLabel => throw new NotImplementedException();

	public override void Interact( GameObject interactor ) => throw new NotImplementedException();

	public InventoryItem GetSlotForUi( int index ) => throw new NotImplementedException();

	public IEnumerable<WorkbenchRecipeDto> GetCraftRecipesForUi() => throw new NotImplementedException();

	public bool IsRecipeCraftable( WorkbenchRecipeDto recipe ) => throw new NotImplementedException();

	public bool IsRecipeCraftable( CraftRecipeId recipe ) => throw new NotImplementedException();

	[Rpc.Host( NetFlags.Reliable )]
	public void RpcHostTryCraft( int recipe ) => throw new NotImplementedException();

	[Rpc.Host( NetFlags.Reliable )]
	public void RpcHostTryCraftById( string recipeId ) => throw new NotImplementedException();

	public void HostNotifyPickupDeposit( GameObject pickupGo ) => throw new NotImplementedException();

	public void HostDrainAllSlotsAsPickups( Vector3 worldOrigin, ref int scatterIndex ) => throw new NotImplementedException();

	[Rpc.Host( NetFlags.Reliable )]
	public void RpcHostBenchInternalMove( int fromBenchSlot, int toBenchSlot ) => throw new NotImplementedException();

	[Rpc.Host( NetFlags.Reliable )]
	public void RpcHostBenchToPlayerInv( int benchSlot, int inventorySlot ) => throw new NotImplementedException();

	[Rpc.Host( NetFlags.Reliable )]
	public void RpcHostSwapBenchAndPlayerInv( int benchSlot, int inventorySlot ) => throw new NotImplementedException();

	[Rpc.Host( NetFlags.Reliable )]
	public void RpcHostPlayerInvToBench( int inventorySlot, int benchSlot ) => throw new NotImplementedException();
}
