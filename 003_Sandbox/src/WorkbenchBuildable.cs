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

	/// <summary>Host : le contenu ; client : décodé de <see cref="StagingBlob"/> à chaque changement.</summary>
	private InventoryItem[] _slots = new InventoryItem[WorkbenchInventoryCodec.SlotCount];
	private string _decodedBlob = "";

	public override string InteractLabel => "Établi";

	public override void Interact( GameObject interactor ) => HUDHelper.OpenWorkbenchStorageUi( this );

	protected override void OnStart()
	{
		base.OnStart();
		EnsureDepositTrigger();
	}

	/// <summary>Volume de dépôt (enfant <code>WorkbenchDepositVolume</code>) : l'établi et l'espace au-dessus, s'il manque (établi sans prefab).</summary>
	private void EnsureDepositTrigger()
	{
		foreach ( var ch in GameObject.Children )
		{
			if ( ch != null && ch.IsValid && ch.Name == "WorkbenchDepositVolume" )
				return;
		}

		var go = new GameObject( true, "WorkbenchDepositVolume" ) { NetworkMode = NetworkMode.Never, Parent = GameObject, LocalPosition = new Vector3( 0f, 0f, 25f ) };
		var col = go.Components.Create<BoxCollider>();
		col.IsTrigger = true;
		col.Scale = new Vector3( 50f, 50f, 100f );
		go.Components.Create<WorkbenchDepositVolume>();
	}

	private InventoryItem[] Slots
	{
		get
		{
			if ( !GameNetworkAuthority.IsOfflineOrHost && _decodedBlob != StagingBlob )
			{
				_decodedBlob = StagingBlob;
				_slots = WorkbenchInventoryCodec.Decode( StagingBlob );
			}
			return _slots;
		}
	}

	public InventoryItem GetSlotForUi( int index ) => index >= 0 && index < WorkbenchInventoryCodec.SlotCount ? Slots[index] : null;

	public IEnumerable<WorkbenchRecipeDto> GetCraftRecipesForUi() => WorkbenchRecipeCatalog.GetRecipesOrdered();

	public bool IsRecipeCraftable( WorkbenchRecipeDto recipe ) => WorkbenchRecipeCatalog.CanCraft( Slots, recipe );

	public bool IsRecipeCraftable( CraftRecipeId recipe ) => WorkbenchRecipeCatalog.TryGetRecipe( recipe, out var r ) && IsRecipeCraftable( r );

	[Rpc.Host( NetFlags.Reliable )]
	public void RpcHostTryCraft( int recipe ) => HostTryCraft( WorkbenchRecipeCatalog.GetRecipeId( (CraftRecipeId)recipe ) );

	[Rpc.Host( NetFlags.Reliable )]
	public void RpcHostTryCraftById( string recipeId ) => HostTryCraft( recipeId );

	/// <summary>Host : consomme les entrées dans les emplacements ; la sortie s'y range, sinon (arme, munitions, plus de place) elle est posée sur l'établi.</summary>
	private void HostTryCraft( string recipeId )
	{
		if ( !GameNetworkAuthority.IsOfflineOrHost || !WorkbenchRecipeCatalog.TryGetRecipe( recipeId, out var recipe )
			|| !WorkbenchRecipeCatalog.CanCraft( _slots, recipe ) )
			return;

		foreach ( var input in recipe.Inputs )
		{
			var rid = GameItemCatalog.NormalizeResourceId( input.ResourceId );
			var left = input.Count;
			for ( var i = 0; i < _slots.Length && left > 0; i++ )
			{
				if ( _slots[i]?.IsResource != true || GameItemCatalog.NormalizeResourceId( _slots[i].ResourceId ) != rid )
					continue;
				var take = Math.Min( left, _slots[i].ResourceCount );
				_slots[i].ResourceCount -= take;
				left -= take;
				if ( _slots[i].ResourceCount <= 0 )
					_slots[i] = null;
			}
		}

		var output = WorkbenchRecipeCatalog.BuildOutputItem( recipe );
		if ( output is { IsResource: true } )
			output.ResourceCount = HostAddResource( output.ResourceId, output.ResourceCount );
		if ( output is not null && (output.IsWeapon || output.IsAmmo || output.IsResource) )
			WorldPickupSpawner.SpawnAt( Scene, WorldPosition + Vector3.Up * 40f, WorldRotation, output );
		HostSyncBlob();
	}

	/// <summary>Host : un <see cref="WorldPickup"/> ressource entré dans le volume de dépôt remplit les emplacements ; le reste reste au sol.</summary>
	public void HostNotifyPickupDeposit( GameObject pickupGo )
	{
		var wp = pickupGo?.Components.Get<WorldPickup>( FindMode.InSelf | FindMode.InAncestors );
		if ( !GameNetworkAuthority.IsOfflineOrHost || wp is null || !wp.IsValid || wp.IsProxy
			|| wp.Kind != ItemGroundKind.Resource || wp.ResourceCount <= 0 )
			return;

		var left = HostAddResource( GameItemCatalog.NormalizeResourceId( wp.ResourceId ), wp.ResourceCount );
		if ( left == wp.ResourceCount )
			return;
		if ( left <= 0 )
			wp.GameObject.Destroy();
		else
		{
			wp.ResourceCount = left;
			wp.HostRefreshResourceVisual();
		}
		HostSyncBlob();
	}

	/// <summary>Host : empile sur la même ressource (plafond <see cref="ResourceStackLimits"/>) puis remplit les emplacements vides ; rend ce qui reste.</summary>
	private int HostAddResource( string resourceId, int count )
	{
		var max = ResourceStackLimits.GetMaxStack( resourceId );
		for ( var i = 0; i < _slots.Length && count > 0; i++ )
		{
			var take = _slots[i]?.ResourceId == resourceId ? Math.Min( count, max - _slots[i].ResourceCount ) : 0;
			if ( take <= 0 )
				continue;
			_slots[i].ResourceCount += take;
			count -= take;
		}
		for ( var i = 0; i < _slots.Length && count > 0; i++ )
		{
			if ( _slots[i] is not null )
				continue;
			_slots[i] = InventoryItem.FromResource( resourceId, Math.Min( count, max ) );
			count -= _slots[i].ResourceCount;
		}
		return count;
	}

	/// <summary>Host : tout le contenu tombe au sol autour de <paramref name="worldOrigin"/> (destruction de l'établi).</summary>
	public void HostDrainAllSlotsAsPickups( Vector3 worldOrigin, ref int scatterIndex )
	{
		for ( var i = 0; i < _slots.Length; i++ )
		{
			if ( _slots[i] is not null )
				WagonBuildDestructionDrops.SpawnInventoryItemScatter( Scene, worldOrigin, ref scatterIndex, _slots[i] );
			_slots[i] = null;
		}
		HostSyncBlob();
	}

	[Rpc.Host( NetFlags.Reliable )]
	public void RpcHostBenchInternalMove( int fromBenchSlot, int toBenchSlot ) => HostMove( _slots, fromBenchSlot, _slots, toBenchSlot );

	[Rpc.Host( NetFlags.Reliable )]
	public void RpcHostBenchToPlayerInv( int benchSlot, int inventorySlot ) => HostMove( _slots, benchSlot, CallerInventorySlots(), inventorySlot );

	[Rpc.Host( NetFlags.Reliable )]
	public void RpcHostSwapBenchAndPlayerInv( int benchSlot, int inventorySlot ) => HostMove( _slots, benchSlot, CallerInventorySlots(), inventorySlot );

	[Rpc.Host( NetFlags.Reliable )]
	public void RpcHostPlayerInvToBench( int inventorySlot, int benchSlot ) => HostMove( CallerInventorySlots(), inventorySlot, _slots, benchSlot );

	private IList<InventoryItem> CallerInventorySlots() => PlayerInventory.SlotsOfCaller( Scene );

	private void HostMove( IList<InventoryItem> from, int fromIndex, IList<InventoryItem> to, int toIndex )
	{
		if ( GameNetworkAuthority.IsOfflineOrHost && PlayerInventory.MoveBetweenSlots( from, fromIndex, to, toIndex ) )
			HostSyncBlob();
	}

	private void HostSyncBlob() => StagingBlob = WorkbenchInventoryCodec.Encode( _slots );
}
