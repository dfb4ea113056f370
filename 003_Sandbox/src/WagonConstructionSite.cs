/*
 * Tracks a pending build on the host: one synced counter per recipe resource, fed in three ways. A
 * held prop can be deposited by interaction, either directly on the host or through a host RPC
 * from a client. A carryable or world pickup can enter the trigger box. A timed scan absorbs one
 * nearby ground pickup. Every accepted unit goes through HostTryAddOneMaterial, which stops at the
 * recipe count and, once all materials are met, passes the site to the grid's
 * HostFinalizeConstructionFromSite. A static helper builds the translucent preview, and destroying
 * the site on the host frees the grid cells it owned.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Fantôme de chantier : le joueur y pose planches / bâtons (objets portés ou pickups au sol à portée),
/// puis le bâtiment final est spawné sur la grille à l'ancre.
/// </summary>
[Title( "Wagon Construction Site" )]
[Description( "Fantôme de chantier : le joueur apporte planches / bâtons (portés ou pickups au sol à portée), puis le bâtiment final est spawné sur la grille." )]
public sealed class WagonConstructionSite : InteractableBase, Component.ITriggerListener
{
	// M'approcher de l'objet tenu en l'air (catch) : hauteur Z max vs centre du chantier (vue troisième personne).
	[Property, Range( 20f, 200f )]
	public float ThrowCatchHeight { get; set; } = 72f;

	// Distance max joueur ↔ chantier pour valider un dépôt (anti-triche réseau).
	[Property, Range( 40f, 400f )]
	public float DepositMaxDistance { get; set; } = 220f;

	// Rayon pour ramasser automatiquement planches/bâtons au sol autour du chantier.
	[Property, Range( 40f, 500f )]
	public float GroundPullRadius { get; set; } = 180f;

	// Intervalle (s) entre deux essais d'auto-ramassage.
	[Property, Range( 0.05f, 1f )]
	public float GroundPullInterval { get; set; } = 0.18f;

	/// <summary>Rempli par <see cref="WagonBuildGrid"/> au spawn.</summary>
	public WagonBuildGrid Grid { get; set; }
	public int AnchorCx { get; set; }
	public int AnchorCy { get; set; }
	public float YawDegrees { get; set; }
	public BuildableType Kind { get; set; }

	/// <summary>
	/// DevBoxBase is the box edge that preview scaling divides by: a grid cell of 100 gives a scale
	/// of 2. It is also the trigger's x/y size when no grid is set.
	/// </summary>
	private const string DevBoxModel = "models/dev/box.vmdl";
	private const float DevBoxBase = 50f;

	/// <summary>
	/// Only the host writes these counters, through SetContributed. Clients read them to build
	/// InteractLabel. The fiber counter serves both spellings "fiber" and "fibre".
	/// </summary>
	[Sync( SyncFlags.FromHost )] public int ContributedPlank { get; set; }
	[Sync( SyncFlags.FromHost )] public int ContributedStick { get; set; }
	[Sync( SyncFlags.FromHost )] public int ContributedPierre { get; set; }
	[Sync( SyncFlags.FromHost )] public int ContributedFiber { get; set; }
	[Sync( SyncFlags.FromHost )] public int ContributedThread { get; set; }
	[Sync( SyncFlags.FromHost )] public int ContributedMetalPiece { get; set; }

	/// <summary>
	/// Reset on each ground pull, so pulls are spaced by at least GroundPullInterval.
	/// </summary>
	private TimeSince _sinceGroundPull;

	protected override void OnStart()
	{
		base.OnStart();
		// Sizing reads Kind and Grid, so both must be set before OnStart. With no Grid the trigger
		// falls back to a 50×50 base.
		EnsureDepositTrigger();
	}

	protected override void OnFixedUpdate()
	{
		// Pulls run only offline or on the host. At 0.18 s that is about 5.5 attempts per second,
		// and each attempt absorbs at most one unit.
		if ( !GameNetworkAuthority.IsOfflineOrHost || _sinceGroundPull < GroundPullInterval )
			return;
		_sinceGroundPull = 0f;
		HostTryPullOneGroundResource();
	}

	/// <summary>Trigger : <see cref="CarryableProp"/> + <see cref="WorldPickup"/> (drop inventaire).</summary>
	private void EnsureDepositTrigger()
	{
		// An existing box on this object is reused only if it is already a trigger. Otherwise a
		// second, trigger box is created next to it.
		var bc = Components.Get<BoxCollider>( FindMode.InSelf );
		if ( bc is not null && bc.IsValid && bc.IsTrigger )
			return;

		bc = Components.Create<BoxCollider>( true );
		bc.IsTrigger = true;

		// The x/y size comes from the grid's footprint for each kind. The height is always
		// ThrowCatchHeight, so a prop thrown in over the site still enters the volume.
		if ( Kind == BuildableType.Sawmill && Grid is not null )
		{
			var fp = Grid.SawmillFootprintLocal;
			bc.Scale = new Vector3( fp.x, fp.y, ThrowCatchHeight );
		}
		else if ( Kind == BuildableType.WoodenChest && Grid is not null )
		{
			var fp = Grid.WoodenChestFootprintLocal;
			bc.Scale = new Vector3( fp.x, fp.y, ThrowCatchHeight );
		}
		else if ( Kind == BuildableType.Workbench && Grid is not null )
		{
			var fp = Grid.WorkbenchFootprintLocal;
			bc.Scale = new Vector3( fp.x, fp.y, ThrowCatchHeight );
		}
		else if ( Kind == BuildableType.Campfire && Grid is not null )
		{
			var fp = Grid.CampfireFootprintLocal;
			bc.Scale = new Vector3( fp.x, fp.y, ThrowCatchHeight );
		}
		else if ( Kind == BuildableType.MetalFurnace && Grid is not null )
		{
			var fp = Grid.WoodenChestFootprintLocal;
			bc.Scale = new Vector3( fp.x, fp.y, ThrowCatchHeight );
		}
		else if ( Grid is not null )
		{
			// Kinds with no dedicated footprint get a single grid cell square.
			float cs = Grid.GridCellSize;
			bc.Scale = new Vector3( cs, cs, ThrowCatchHeight );
		}
		else
		{
			bc.Scale = new Vector3( DevBoxBase, DevBoxBase, ThrowCatchHeight );
		}
	}

	/// <summary>
	/// A null collider passes a null object, which the absorb method rejects.
	/// </summary>
	public void OnTriggerEnter( Collider other ) => HostTryAbsorbPhysicsDeposit( other?.GameObject );

	// Ne rien faire en sortie (évite boucles ; le hold part en AABB après délai).
	public void OnTriggerExit( Collider other )
	{
	}

	/// <summary>Host : <see cref="CarryableProp"/> ou <see cref="WorldPickup"/> (ex. sorti de l'inventaire) entre dans le chantier.</summary>
	private void HostTryAbsorbPhysicsDeposit( GameObject hitGo )
	{
		// The host makes every change to the counters and destroys the objects, so a client's
		// trigger event does nothing.
		if ( !GameNetworkAuthority.IsOfflineOrHost )
			return;
		if ( hitGo == null || !hitGo.IsValid )
			return;

		// A carryable found on the object takes priority. Once one is found the method returns,
		// even if nothing was absorbed, and a WorldPickup on the same hierarchy is not checked.
		var carry = hitGo.Components.Get<CarryableProp>( FindMode.InSelf | FindMode.InAncestors );
		// Props still in a player's hands are skipped here. They are deposited through Interact
		// instead.
		if ( carry is not null && carry.IsValid && !carry.IsBeingCarried )
		{
			var id = GameItemCatalog.NormalizeResourceId( carry.ResourceKind?.Trim() ?? "" );
			if ( !string.IsNullOrEmpty( id )
				&& BuildableRecipes.RecipeUsesResource( Kind, id )
				&& GetContributed( id ) < BuildableRecipes.GetRequiredCount( Kind, id ) )
			{
				// The prop is destroyed only if the unit was counted, so a prop that is not
				// accepted stays in the world.
				if ( HostTryAddOneMaterial( id ) )
					carry.GameObject.Destroy();
			}
			return;
		}

		var wp = hitGo.Components.Get<WorldPickup>( FindMode.InSelf | FindMode.InAncestors );
		// Proxies are skipped, so only the side that owns the pickup changes its count.
		if ( wp is null || !wp.IsValid || wp.IsProxy )
			return;
		if ( wp.Kind != ItemGroundKind.Resource || wp.ResourceCount <= 0 )
			return;

		string rid = GameItemCatalog.NormalizeResourceId( wp.ResourceId?.Trim() ?? "" );
		if ( string.IsNullOrEmpty( rid ) || !BuildableRecipes.RecipeUsesResource( Kind, rid ) )
			return;
		if ( GetContributed( rid ) >= BuildableRecipes.GetRequiredCount( Kind, rid ) )
			return;

		// Only one unit leaves the stack per entry. A stack of 3 drops to 2 and its visual is
		// refreshed. A stack of 1 is destroyed.
		wp.ResourceCount--;
		if ( wp.ResourceCount <= 0 )
			wp.GameObject.Destroy();
		else
			wp.HostRefreshResourceVisual();

		// The result is ignored because the checks above already ensure the unit will be accepted.
		HostTryAddOneMaterial( rid );
	}

	public override string InteractLabel
	{
		get
		{
			var parts = new List<string>();
			// Each recipe line becomes "have/need label". For example, 1 of 4 and 0 of 2 gives
			// "Chantier : 1/4 <label>, 0/2 <label>". An empty recipe shows "Chantier" alone.
			foreach ( var need in BuildableRecipes.GetMaterials( Kind ) )
			{
				int have = GetContributed( need.ResourceId );
				string label = GameItemCatalog.GetChantierMaterialLowerPlural( need.ResourceId );
				parts.Add( $"{have}/{need.Count} {label}" );
			}
			return parts.Count == 0 ? "Chantier" : "Chantier : " + string.Join( ", ", parts );
		}
	}

	private int GetContributed( string resourceId )
	{
		// Ids are compared case-insensitively. Any id not listed here reads 0.
		if ( string.Equals( resourceId, "plank", StringComparison.OrdinalIgnoreCase ) )
			return ContributedPlank;
		if ( string.Equals( resourceId, "stick", StringComparison.OrdinalIgnoreCase ) )
			return ContributedStick;
		if ( string.Equals( resourceId, "pierre", StringComparison.OrdinalIgnoreCase ) )
			return ContributedPierre;
		if ( string.Equals( resourceId, "fiber", StringComparison.OrdinalIgnoreCase )
			|| string.Equals( resourceId, "fibre", StringComparison.OrdinalIgnoreCase ) )
			return ContributedFiber;
		if ( string.Equals( resourceId, "thread", StringComparison.OrdinalIgnoreCase ) )
			return ContributedThread;
		if ( string.Equals( resourceId, "metal_piece", StringComparison.OrdinalIgnoreCase ) )
			return ContributedMetalPiece;
		return 0;
	}

	private void SetContributed( string resourceId, int value )
	{
		// Writes for an id not listed here are dropped, so that id keeps reading 0.
		if ( string.Equals( resourceId, "plank", StringComparison.OrdinalIgnoreCase ) )
			ContributedPlank = value;
		else if ( string.Equals( resourceId, "stick", StringComparison.OrdinalIgnoreCase ) )
			ContributedStick = value;
		else if ( string.Equals( resourceId, "pierre", StringComparison.OrdinalIgnoreCase ) )
			ContributedPierre = value;
		else if ( string.Equals( resourceId, "fiber", StringComparison.OrdinalIgnoreCase )
			|| string.Equals( resourceId, "fibre", StringComparison.OrdinalIgnoreCase ) )
			ContributedFiber = value;
		else if ( string.Equals( resourceId, "thread", StringComparison.OrdinalIgnoreCase ) )
			ContributedThread = value;
		else if ( string.Equals( resourceId, "metal_piece", StringComparison.OrdinalIgnoreCase ) )
			ContributedMetalPiece = value;
	}

	public bool CanAcceptHeld( CarryableProp held )
	{
		// A null prop, a disabled prop or one that is not being carried is rejected. This also
		// lets CanInteract pass a null held prop.
		if ( held is null || !held.Enabled || !held.IsBeingCarried )
			return false;
		var id = GameItemCatalog.NormalizeResourceId( held.ResourceKind?.Trim() ?? "" );
		if ( string.IsNullOrEmpty( id ) )
			return false;
		if ( !BuildableRecipes.RecipeUsesResource( Kind, id ) )
			return false;
		// The prop is accepted only while its resource is below the recipe count, so a full
		// resource hides the prompt.
		return GetContributed( id ) < BuildableRecipes.GetRequiredCount( Kind, id );
	}

	public override bool CanInteract( GameObject interactor )
	{
		if ( !base.CanInteract( interactor ) )
			return false;
		// With no PlayerController, CarriedProp is null and CanAcceptHeld returns false.
		var pc = interactor.Components.Get<PlayerController>( FindMode.InSelf | FindMode.InAncestors );
		return CanAcceptHeld( pc?.CarriedProp );
	}

	public override void Interact( GameObject interactor )
	{
		var pc = interactor.Components.Get<PlayerController>( FindMode.InSelf | FindMode.InAncestors );
		if ( pc is null )
			return;

		// Clients send only a request. The host looks up the caller's held prop itself.
		if ( Networking.IsActive && !Networking.IsHost )
		{
			RpcHostDepositHeld();
			return;
		}

		HostTryDepositFromCarried( pc );
	}

	[Rpc.Host( NetFlags.Reliable )]
	private void RpcHostDepositHeld()
	{
		if ( !Networking.IsHost )
			return;
		// The player is found from the RPC caller's connection, not from an argument, so a request
		// acts only on that caller's own held prop.
		var conn = Rpc.Caller;
		if ( conn is null )
			return;
		var pc = ScenePlayerRegistry.FindByOwner( GameObject.Scene, conn );
		if ( pc is null )
			return;
		// The host checks distance here as well as in HostTryDepositFromCarried.
		if ( (pc.WorldPosition - WorldPosition).Length > DepositMaxDistance )
			return;
		HostTryDepositFromCarried( pc );
	}

	private void HostTryDepositFromCarried( PlayerController pc )
	{
		// All checks are repeated on the host because the RPC path skips CanInteract.
		if ( !GameNetworkAuthority.IsOfflineOrHost )
			return;
		var held = pc?.CarriedProp;
		if ( held is null || !held.IsValid )
			return;
		if ( !CanAcceptHeld( held ) )
			return;
		// A player more than DepositMaxDistance away (220 by default) cannot deposit.
		if ( (pc.WorldPosition - WorldPosition).Length > DepositMaxDistance )
			return;

		var kind = GameItemCatalog.NormalizeResourceId( held.ResourceKind?.Trim() ?? "" );
		// The unit is counted first. If it is refused, the prop stays in the player's hands.
		if ( !HostTryAddOneMaterial( kind ) )
			return;

		// The carry is ended before the prop is destroyed, so the player's carry state is cleared
		// before the object goes away.
		pc.StopCarry( false );
		held.GameObject.Destroy();
	}

	private bool HostTryAddOneMaterial( string resourceId )
	{
		// This is the single place where a unit is added. It returns false if the resource is not
		// in the recipe or is already full.
		if ( !BuildableRecipes.RecipeUsesResource( Kind, resourceId ) )
			return false;

		int need = BuildableRecipes.GetRequiredCount( Kind, resourceId );
		int have = GetContributed( resourceId );
		if ( have >= need )
			return false;

		SetContributed( resourceId, have + 1 );
		// Completion is checked after every increment, so the site finalizes on the unit that
		// fills the last gap.
		HostTryCompleteIfSatisfied();
		return true;
	}

	private void HostTryCompleteIfSatisfied()
	{
		// Every material line must be met. A single shortfall leaves the site pending.
		foreach ( var need in BuildableRecipes.GetMaterials( Kind ) )
		{
			if ( GetContributed( need.ResourceId ) < need.Count )
				return;
		}

		var g = Grid;
		// With no grid the site stays pending, even when all materials are in.
		if ( g is null )
			return;

		g.HostFinalizeConstructionFromSite( this );
	}

	// Host : absorbe au plus un pickup de la recette au sol autour du chantier.
	private bool HostTryPullOneGroundResource()
	{
		WorldPickup best = null;
		string bestId = null;
		// Distances are compared squared. With a radius of 180 the limit is 32400, so a pickup at
		// 100 units (10000) wins over one at 150 (22500).
		float bestDist = GroundPullRadius * GroundPullRadius;
		Vector3 center = WorldPosition;

		// Every WorldPickup in the scene is scanned on each attempt, so the cost grows with the
		// pickup count.
		foreach ( var wp in Scene.GetAllComponents<WorldPickup>() )
		{
			if ( wp is null || !wp.IsValid || wp.IsProxy )
				continue;
			if ( wp.Kind != ItemGroundKind.Resource || wp.ResourceCount <= 0 )
				continue;

			string id = GameItemCatalog.NormalizeResourceId( wp.ResourceId?.Trim() ?? "" );
			if ( string.IsNullOrEmpty( id ) || !BuildableRecipes.RecipeUsesResource( Kind, id ) )
				continue;
			if ( GetContributed( id ) >= BuildableRecipes.GetRequiredCount( Kind, id ) )
				continue;

			float d2 = (wp.WorldPosition - center).LengthSquared;
			// Equal distances are not skipped, so among pickups at the same distance the last one
			// scanned wins.
			if ( d2 > bestDist )
				continue;
			bestDist = d2;
			best = wp;
			bestId = id;
		}

		if ( best is null || bestId is null )
			return false;

		// One unit is taken from the nearest eligible stack, the same way as trigger deposits.
		best.ResourceCount--;
		if ( best.ResourceCount <= 0 )
			best.GameObject.Destroy();
		else
			best.HostRefreshResourceVisual();

		HostTryAddOneMaterial( bestId );
		return true;
	}

	protected override void OnDestroy()
	{
		// On the host, the cells keyed by this object are released so the grid can reuse them.
		if ( GameNetworkAuthority.IsOfflineOrHost )
		{
			var g = Grid;
			if ( g is not null && g.IsValid )
				Grid.ReleaseCellsOwnedBy( GameObject );
		}
		base.OnDestroy();
	}

	/// <summary>Crée le visuel (prefab scierie épuré ou cube dev).</summary>
	[Description( "Crée le visuel (prefab scierie épuré ou cube dev)." )]
	public static void HostSetupVisual( GameObject siteRoot, BuildableType kind, WagonBuildGrid grid, string sawmillPrefabPath )
	{
		// If the sawmill prefab cannot be loaded, no later kind branch matches Sawmill. Control
		// falls through to the generic dev box at the end.
		if ( kind == BuildableType.Sawmill
			&& !string.IsNullOrWhiteSpace( sawmillPrefabPath )
			&& ResourceLibrary.TryGet<PrefabFile>( sawmillPrefabPath.Trim(), out var pf )
			&& pf is not null )
		{
			var scene = SceneUtility.GetPrefabScene( pf );
			// The prefab scene is cast to a GameObject and cloned, giving a scene copy to parent
			// under the site.
			var sawmillVisual = (scene as GameObject)?.Clone();
			if ( sawmillVisual is not null && sawmillVisual.IsValid )
			{
				sawmillVisual.Name = "ConstructionVisual";
				sawmillVisual.Parent = siteRoot;
				sawmillVisual.LocalPosition = Vector3.Zero;
				sawmillVisual.LocalRotation = Rotation.Identity;
				// Gameplay components are stripped before tinting. Alpha 0.45 makes every renderer
				// in the clone translucent.
				StripPreviewGameplay( sawmillVisual );
				foreach ( var mr in sawmillVisual.Components.GetAll<ModelRenderer>( FindMode.InSelf | FindMode.InDescendants ) )
				{
					if ( mr is not null && mr.IsValid )
						mr.Tint = mr.Tint.WithAlpha( 0.45f );
				}
				return;
			}
		}

		if ( kind == BuildableType.WoodenChest && grid is not null )
		{
			// The site root's scale is reset to one so that the clone's scale from the grid
			// applies without compounding.
			siteRoot.LocalScale = Vector3.One;
			if ( grid.TryCloneWoodenChestPrefabForPreview( out var chestClone ) && chestClone is not null && chestClone.IsValid )
			{
				chestClone.Name = "ConstructionVisual";
				chestClone.Parent = siteRoot;
				chestClone.LocalPosition = Vector3.Zero;
				chestClone.LocalRotation = Rotation.Identity;
				chestClone.LocalScale = grid.GetWoodenChestPrefabLocalScale();
				StripPreviewGameplay( chestClone );
				foreach ( var mr in chestClone.Components.GetAll<ModelRenderer>( FindMode.InSelf | FindMode.InDescendants ) )
				{
					if ( mr is not null && mr.IsValid )
						mr.Tint = mr.Tint.WithAlpha( 0.45f );
				}
				return;
			}

			// Repli si le prefab coffre ne s'est pas chargé.
			var chestRendDev = new GameObject( true, "ConstructionVisual_DevBox" )
			{
				Parent = siteRoot,
				LocalPosition = Vector3.Zero,
				LocalRotation = Rotation.Identity,
				LocalScale = grid.GetWoodenChestPrefabLocalScale()
			}.Components.Create<ModelRenderer>( true );
			chestRendDev.Model = Model.Load( DevBoxModel );
			chestRendDev.Tint = new Color( 0.55f, 0.38f, 0.22f, 0.45f );
			return;
		}

		if ( kind == BuildableType.Workbench && grid is not null )
		{
			siteRoot.LocalScale = Vector3.One;
			if ( grid.TryCloneWorkbenchPrefabForPreview( out var benchClone ) && benchClone is not null && benchClone.IsValid )
			{
				benchClone.Name = "ConstructionVisual";
				benchClone.Parent = siteRoot;
				benchClone.LocalPosition = Vector3.Zero;
				benchClone.LocalRotation = Rotation.Identity;
				benchClone.LocalScale = grid.GetWorkbenchPrefabLocalScale();
				StripPreviewGameplay( benchClone );
				foreach ( var mr in benchClone.Components.GetAll<ModelRenderer>( FindMode.InSelf | FindMode.InDescendants ) )
				{
					if ( mr is not null && mr.IsValid )
						mr.Tint = mr.Tint.WithAlpha( 0.45f );
				}
				return;
			}

			// A bluish dev box with the workbench scale is used when the prefab cannot be cloned.
			var benchRendDev = new GameObject( true, "ConstructionVisual_DevBox" )
			{
				Parent = siteRoot,
				LocalPosition = Vector3.Zero,
				LocalRotation = Rotation.Identity,
				LocalScale = grid.GetWorkbenchPrefabLocalScale()
			}.Components.Create<ModelRenderer>( true );
			benchRendDev.Model = Model.Load( DevBoxModel );
			benchRendDev.Tint = new Color( 0.35f, 0.42f, 0.55f, 0.45f );
			return;
		}

		if ( kind == BuildableType.Campfire && grid is not null )
		{
			siteRoot.LocalScale = Vector3.One;
			if ( grid.TryCloneCampfirePrefabForPreview( out var fireClone ) && fireClone is not null && fireClone.IsValid )
			{
				fireClone.Name = "ConstructionVisual";
				fireClone.Parent = siteRoot;
				fireClone.LocalPosition = Vector3.Zero;
				fireClone.LocalRotation = Rotation.Identity;
				fireClone.LocalScale = grid.GetCampfirePrefabLocalScale();
				StripPreviewGameplay( fireClone );
				foreach ( var mr in fireClone.Components.GetAll<ModelRenderer>( FindMode.InSelf | FindMode.InDescendants ) )
				{
					if ( mr is not null && mr.IsValid )
						mr.Tint = mr.Tint.WithAlpha( 0.45f );
				}
				return;
			}

			// An orange dev box with the campfire scale is used when the prefab cannot be cloned.
			var fireRendDev = new GameObject( true, "ConstructionVisual_DevBox" )
			{
				Parent = siteRoot,
				LocalPosition = Vector3.Zero,
				LocalRotation = Rotation.Identity,
				LocalScale = grid.GetCampfirePrefabLocalScale()
			}.Components.Create<ModelRenderer>( true );
			fireRendDev.Model = Model.Load( DevBoxModel );
			fireRendDev.Tint = new Color( 0.75f, 0.4f, 0.18f, 0.45f );
			return;
		}

		if ( kind == BuildableType.MetalFurnace && grid is not null )
		{
			siteRoot.LocalScale = Vector3.One;
			if ( grid.TryCloneMetalFurnacePrefabForPreview( out var furnaceClone ) && furnaceClone is not null && furnaceClone.IsValid )
			{
				furnaceClone.Name = "ConstructionVisual";
				furnaceClone.Parent = siteRoot;
				furnaceClone.LocalPosition = Vector3.Zero;
				furnaceClone.LocalRotation = Rotation.Identity;
				furnaceClone.LocalScale = grid.GetWoodenChestPrefabLocalScale();
				StripPreviewGameplay( furnaceClone );
				foreach ( var mr in furnaceClone.Components.GetAll<ModelRenderer>( FindMode.InSelf | FindMode.InDescendants ) )
				{
					if ( mr is not null && mr.IsValid )
						mr.Tint = mr.Tint.WithAlpha( 0.45f );
				}
				return;
			}

			// A grey dev box is used when the furnace prefab cannot be cloned.
			var furnaceRendDev = new GameObject( true, "ConstructionVisual_DevBox" )
			{
				Parent = siteRoot,
				LocalPosition = Vector3.Zero,
				LocalRotation = Rotation.Identity,
				LocalScale = grid.GetWoodenChestPrefabLocalScale()
			}.Components.Create<ModelRenderer>( true );
			furnaceRendDev.Model = Model.Load( DevBoxModel );
			furnaceRendDev.Tint = new Color( 0.45f, 0.42f, 0.4f, 0.45f );
			return;
		}

		// Here the site root itself is scaled and given the renderer. A 100 cell gives s = 2, so
		// the box spans one cell.
		float s = grid.GridCellSize / DevBoxBase;
		siteRoot.LocalScale = new Vector3( s, s, s );
		var rend = siteRoot.Components.Create<ModelRenderer>( true );
		rend.Model = Model.Load( DevBoxModel );
		rend.Tint = new Color( 0.35f, 0.85f, 0.45f, 0.42f );
	}

	// Clone prefab scierie : retire interactions / logique pour ne garder que le visuel.
	private static void StripPreviewGameplay( GameObject root )
	{
		// Components are collected first and destroyed afterwards, so the component list is not
		// changed while it is being enumerated.
		var toRemove = new List<Component>();
		foreach ( var c in root.Components.GetAll<Component>( FindMode.InSelf | FindMode.InDescendants ) )
		{
			// Building logic, deposit volumes and world panels are removed so the preview does not
			// act as the real building. Removing colliders and rigidbodies stops it from blocking
			// movement or being simulated. Only the clone is stripped, so the site's own trigger
			// is kept.
			if ( c is SawmillBuildable
				or WagonChestBuildable
				or ChestLootTable
				or WorkbenchBuildable
				or WorkbenchCraftInteractable
				or WorkbenchDepositVolume
				or CampfireBuildable
				or CampfireDepositVolume
				or CampfireStatusWorldDisplay
				or MetalFurnaceBuildable
				or MetalFurnaceDepositVolume
				or MetalFurnaceStatusWorldDisplay
				or WorldPanel
				or Rigidbody
				or Collider )
				toRemove.Add( c );
		}
		foreach ( var c in toRemove )
			c?.Destroy();
	}
}
