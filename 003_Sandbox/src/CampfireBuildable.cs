/*
 * Runs a campfire that takes resource pickups dropped into a trigger volume, cooks them by catalog
 * recipe, and hands the dish back as a world pickup. The host keeps the real ingredient counts in
 * _hostStaging and publishes them as the encoded StagingBlob; clients decode that blob into
 * _proxyStaging for labels and UI. The cook cycle is driven by CookPhaseSync: a deposit or an
 * Interact call starts cooking, OnFixedUpdate moves the phase to ready once CookingEndsAt passes,
 * and a later Interact spawns the dish and returns to idle. Dropping the upgrade pot raises the
 * level from 1 to 2, which enables batch deposits, manual starts and the spoiled-dish fallback.
 */
using System.Collections.Generic;
using System.Linq;
using Sandbox;

/// <summary>
/// Feu de camp wagon : staging par dépôt physique ; <see cref="CampfireBuildable.Interact"/> pour lancer la cuisson (niv. ≥ 2)
/// puis récupérer. Au niveau 1 : au plus une unité absorbée par passage dans le trigger, puis démarrage cuisson automatique si recette possible.
/// Dépôts uniquement en <see cref="CampfireBuildable.PhaseIdle"/> (pas pendant la cuisson ni tant qu'un plat prêt n'est pas ramassé).
/// </summary>
[Title( "Campfire Buildable" )]
public sealed class CampfireBuildable : InteractableBase
{
	/// <summary>
	/// Largest distance between the player and the campfire origin at which interaction is allowed,
	/// checked both locally and again on the host for RPC calls.
	/// </summary>
	[Property, Range( 40f, 900f )] public float InteractMaxDistance { get; set; } = 420f;
	/// <summary>
	/// Half size of the deposit box. The trigger is built at twice this size and raised by its z
	/// half, so with the defaults it is a 44 x 44 x 32 box whose base sits at the campfire origin.
	/// </summary>
	[Property] public Vector3 DepositTriggerHalfExtentsLocal { get; set; } = new Vector3( 22f, 22f, 16f );
	/// <summary>Utilisés uniquement si l'enfant <code style="color: #DCDCDC; background-color: #111111; padding: 4px;">CampfireStatusDisplay</code> est absent (spawn sans prefab).</summary>
	[Property] public Vector3 StatusDisplayLocalOffset { get; set; } = new Vector3( 0f, 0f, 52f );
	[Property] public float StatusDisplayWorldScale { get; set; } = 5f;
	[Property] public Vector3 UpgradeVisualLocalOffset { get; set; } = new Vector3( 0f, 0f, 38f );

	private const string DevBoxModel = "models/dev/box.vmdl";

	/// <summary>
	/// Host-authoritative encoded copy of the staged ingredients. Clients only read it through the
	/// change callback, which rebuilds _proxyStaging.
	/// </summary>
	[Sync( flags: SyncFlags.FromHost ), Change( nameof( OnStagingBlobChanged ) )] public string StagingBlob
	{
		get => _stagingBlob;
		set { var old = _stagingBlob; _stagingBlob = value; if ( old != value ) OnStagingBlobChanged( old, value ); }
	}

	private string _stagingBlob = "";

	/// <summary>
	/// Real staging counts keyed by normalized resource id. Only the host or offline game writes
	/// them, and each write is followed by CommitStagingHost so clients see the change.
	/// </summary>
	private readonly Dictionary<string, int> _hostStaging = new Dictionary<string, int>( System.StringComparer.Ordinal );
	/// <summary>
	/// Client-side decode of StagingBlob, replaced whole on every change, so UI calls never see a
	/// half-updated map.
	/// </summary>
	private Dictionary<string, int> _proxyStaging = new Dictionary<string, int>( System.StringComparer.Ordinal );

	[Sync( flags: SyncFlags.FromHost ), Change( nameof( OnCampfireLevelChanged ) )] public int CampfireLevel
	{
		get => _campfireLevel;
		set { var old = _campfireLevel; _campfireLevel = value; if ( old != value ) OnCampfireLevelChanged( old, value ); }
	}

	private int _campfireLevel = 1;
	/// <summary>
	/// Holds one of the Phase constants below. The host alone advances it: idle to cooking in
	/// HostTryStartCooking, cooking to ready in HostFinishCooking, and ready to idle on pickup or
	/// destruction.
	/// </summary>
	[Sync( flags: SyncFlags.FromHost )] public int CookPhaseSync { get; set; }
	[Sync( flags: SyncFlags.FromHost )] public float CookingEndsAt { get; set; }
	[Sync( flags: SyncFlags.FromHost )] public string ReadyResourceId { get; set; } = "";
	[Sync( flags: SyncFlags.FromHost )] public int ReadyCount { get; set; }

	private GameObject _upgradeVisualGo;

	private const int PhaseIdle = 0;
	private const int PhaseCooking = 1;
	private const int PhaseReady = 2;

	/// <summary>Valeurs de <see cref="CookPhaseSync"/> (le plat prêt = fumé).</summary>
	public enum CampfireCookPhase { Idle = PhaseIdle, Cooking = PhaseCooking, SmokedDone = PhaseReady }

	/// <summary>
	/// Output chosen when cooking starts, kept only on the host until HostFinishCooking copies it
	/// into the synced Ready fields.
	/// </summary>
	private string _hostPendingOutputResourceId = "";
	private int _hostPendingOutputCount;

	public override string InteractLabel
	{
		get
		{
			if ( CookPhaseSync == PhaseReady )
				return "Récupérer le plat";
			if ( CookPhaseSync == PhaseCooking )
				return "Cuisson en cours…";
			// Offers the manual start only from level 2 on, because at level 1 cooking starts by
			// itself after each deposit.
			if ( CampfireLevel >= 2 && HasStagingForUi() )
				return "Commencer la cuisson (E)";
			return "Feu de camp (E)";
		}
	}

	public override bool CanInteract( GameObject interactor )
	{
		if ( !base.CanInteract( interactor ) )
			return false;
		var pc = interactor.Components.Get<PlayerController>( FindMode.InSelfAndAncestors );
		if ( pc == null || pc.IsProxy )
			return false;
		// In a networked game only the local connection's own player may interact. Offline,
		// Connection.Local is null and the check is skipped.
		if ( Connection.Local != null && pc.Network?.Owner != Connection.Local )
			return false;
		if ( (pc.WorldPosition - WorldPosition).Length > InteractMaxDistance )
			return false;
		return true;
	}

	public override void Interact( GameObject interactor )
	{
		var pc = interactor.Components.Get<PlayerController>( FindMode.InSelfAndAncestors );
		if ( pc == null || pc.IsProxy )
			return;
		if ( Connection.Local != null && pc.Network?.Owner != Connection.Local )
			return;

		// Clients do not change state themselves. They ask the host, which finds the calling
		// player and checks the distance again.
		if ( Networking.IsActive && !Networking.IsHost )
		{
			RpcHostInteract();
			return;
		}

		HostInteract( pc );
	}

	[Rpc.Host]
	private void RpcHostInteract()
	{
		if ( !Networking.IsHost )
			return;
		var caller = Rpc.Caller;
		if ( caller == null )
			return;
		// The caller's player is looked up on the host rather than passed in, so the distance
		// check uses the host's view of that player's position.
		var pc = ScenePlayerRegistry.FindByOwner( GameObject.Scene, caller );
		if ( pc == null || (pc.WorldPosition - WorldPosition).Length > InteractMaxDistance )
			return;
		HostInteract( pc );
	}

	private void HostInteract( PlayerController pc )
	{
		if ( !GameNetworkAuthority.IsOfflineOrHost )
			return;

		// Ready beats cooking beats idle. Calling while cooking does nothing, so pressing E during
		// a cook has no effect.
		if ( CookPhaseSync == PhaseReady )
		{
			HostTryCollectReady( pc );
			return;
		}

		if ( CookPhaseSync == PhaseCooking )
			return;

		// Interaction joueur : au moins une recette débloquée pour ce niveau (ex. 1 œuf avant balivo à +3).
		HostTryStartCooking( 1, logFailures: true );
	}

	private void HostTryCollectReady( PlayerController pc )
	{
		// A missing id, a non-positive count or a failed item build still resets the campfire to
		// idle, so the dish slot cannot stay stuck in the ready state.
		var id = ReadyResourceId?.Trim() ?? "";
		int count = ReadyCount;
		if ( string.IsNullOrEmpty( id ) || count <= 0 )
		{
			CookPhaseSync = PhaseIdle;
			ReadyResourceId = "";
			ReadyCount = 0;
			HostClearStagingAfterPickup();
			return;
		}

		var item = InventoryItem.FromResource( id, count );
		if ( item == null )
		{
			CookPhaseSync = PhaseIdle;
			ReadyResourceId = "";
			ReadyCount = 0;
			HostClearStagingAfterPickup();
			return;
		}

		// The dish spawns 28 units in front and 14 up, with a random yaw, a horizontal push in the
		// range -22 to 22 on each axis and an upward push of 0 to 14, so repeated pickups scatter.
		var origin = WorldPosition + WorldRotation.Forward * 28f + Vector3.Up * 14f;
		var rot = Rotation.FromYaw( System.Random.Shared.NextSingle() * 360f );
		var impulse = new Vector3(
			(System.Random.Shared.NextSingle() * 2f - 1f) * 22f,
			(System.Random.Shared.NextSingle() * 2f - 1f) * 22f,
			System.Random.Shared.NextSingle() * 14f );
		var spin = new Vector3(
			(System.Random.Shared.NextSingle() * 2f - 1f) * 1.2f,
			(System.Random.Shared.NextSingle() * 2f - 1f) * 1.2f,
			(System.Random.Shared.NextSingle() * 2f - 1f) * 0.8f );
		WorldPickupSpawner.SpawnAt( Scene, origin, rot, item, impulse, spin );

		CookPhaseSync = PhaseIdle;
		ReadyResourceId = "";
		ReadyCount = 0;
		HostClearStagingAfterPickup();
	}

	/// <summary>Après récupération du plat : le feu est vide (plus de staging résiduel).</summary>
	private void HostClearStagingAfterPickup()
	{
		// When staging is already empty it returns early and skips the blob write.
		if ( !GameNetworkAuthority.IsOfflineOrHost )
			return;
		if ( _hostStaging.Count == 0 )
			return;
		_hostStaging.Clear();
		CommitStagingHost();
	}

	/// <summary>
	/// The child objects are created before any staging is restored, so the trigger and the status
	/// panel exist from the first frame.
	/// </summary>
	protected override void OnStart()
	{
		base.OnStart();
		EnsureDepositTrigger();
		EnsureStatusDisplay();
		EnsureUpgradeVisual();
		// The host rebuilds its dictionary from the synced blob, so a campfire that is loaded or
		// respawned with content keeps it. Clients instead run the change handler by hand to fill
		// _proxyStaging.
		if ( GameNetworkAuthority.IsOfflineOrHost )
		{
			_hostStaging.Clear();
			if ( !string.IsNullOrEmpty( StagingBlob ) )
			{
				var dec = CampfireStagingCodec.Decode( StagingBlob );
				foreach ( var kv in dec )
					_hostStaging[kv.Key] = kv.Value;
			}
			ApplyUpgradeVisualEnabled();
		}
		else
			OnStagingBlobChanged( "", StagingBlob ?? "" );
	}

	protected override void OnFixedUpdate()
	{
		base.OnFixedUpdate();
		if ( !GameNetworkAuthority.IsOfflineOrHost )
			return;
		if ( CookPhaseSync != PhaseCooking )
			return;
		// A zero end time means no valid timer. Otherwise the cook finishes on the first fixed
		// tick at or after CookingEndsAt.
		if ( CookingEndsAt <= 0f )
			return;
		if ( Time.Now < CookingEndsAt )
			return;
		HostFinishCooking();
	}

	private void HostFinishCooking()
	{
		CookPhaseSync = PhaseReady;
		CookingEndsAt = 0f;
		ReadyResourceId = _hostPendingOutputResourceId ?? "";
		// At least one item is made ready even if the pending count is zero.
		ReadyCount = System.Math.Max( 1, _hostPendingOutputCount );
	}

	private void OnStagingBlobChanged( string oldValue, string newValue )
	{
		// The host already holds the authoritative dictionary, so only clients decode the incoming
		// blob.
		if ( GameNetworkAuthority.IsOfflineOrHost )
			return;
		_proxyStaging = CampfireStagingCodec.Decode( newValue ?? "" );
	}

	private void CommitStagingHost()
	{
		if ( !GameNetworkAuthority.IsOfflineOrHost )
			return;
		StagingBlob = CampfireStagingCodec.Encode( _hostStaging );
	}

	/// <summary>
	/// Returns a copy, so callers may change the result without touching the campfire's state.
	/// </summary>
	public Dictionary<string, int> GetStagingForUi()
	{
		if ( GameNetworkAuthority.IsOfflineOrHost )
			return new Dictionary<string, int>( _hostStaging, System.StringComparer.Ordinal );
		return new Dictionary<string, int>( _proxyStaging, System.StringComparer.Ordinal );
	}

	private bool HasStagingForUi()
	{
		if ( GameNetworkAuthority.IsOfflineOrHost )
		{
			foreach ( var kv in _hostStaging )
			{
				if ( kv.Value > 0 )
					return true;
			}
			return false;
		}

		foreach ( var kv in _proxyStaging )
		{
			if ( kv.Value > 0 )
				return true;
		}

		return false;
	}

	/// <summary>
	/// Entry point for the deposit trigger. All checks and the actual absorption happen in
	/// HostTryAbsorbWorldPickup.
	/// </summary>
	public void HostNotifyPickupDeposit( GameObject hitGo )
	{
		HostTryAbsorbWorldPickup( hitGo );
	}

	private void HostTryAbsorbWorldPickup( GameObject hitGo )
	{
		if ( !GameNetworkAuthority.IsOfflineOrHost )
			return;
		if ( hitGo == null || !hitGo.IsValid )
			return;
		var wp = hitGo.Components.Get<WorldPickup>( FindMode.InSelfAndAncestors );
		// Only pickups this machine owns, and only resource stacks with a positive count, are
		// absorbed. Nothing is taken unless the phase is idle.
		if ( wp == null || !wp.IsValid || wp.IsProxy )
			return;
		if ( wp.Kind != ItemGroundKind.Resource || wp.ResourceCount <= 0 )
			return;
		if ( CookPhaseSync != PhaseIdle )
			return;

		var normIn = wp.ResourceId?.Trim() ?? "";
		if ( string.IsNullOrEmpty( normIn ) )
			return;
		var norm = GameItemCatalog.NormalizeResourceId( normIn );

		// Below level 2 the upgrade pot is not an ingredient. One unit is taken from its stack,
		// the level becomes 2 and the method returns without staging anything.
		if ( CampfireLevel < 2 && string.Equals( norm, CampfireCookingCatalog.GetUpgradePotResourceId(), System.StringComparison.Ordinal ) )
		{
			if ( wp.ResourceCount > 1 )
			{
				wp.ResourceCount -= 1;
				wp.HostRefreshResourceVisual();
			}
			else
				wp.GameObject.Destroy();
			CampfireLevel = 2;
			ApplyUpgradeVisualEnabled();
			return;
		}

		if ( !HostCanAcceptIngredient( norm ) )
			return;

		var src = wp.BuildItem();
		if ( src == null || !src.IsResource )
			return;
		int total = src.ResourceCount;
		if ( total <= 0 )
			return;

		// Level 1 absorbs one unit per trigger pass, and level 2 or higher tries the whole stack.
		// For example, a stack of 5 at level 1 stages 1 and leaves 4 on the ground.
		int toTake = CampfireLevel == 1 ? System.Math.Min( 1, total ) : total;
		var piece = toTake == total ? src : InventoryItem.FromResource( norm, toTake );
		if ( !HostTryMergeIntoStaging( piece, out var leftover ) )
			return;

		// Only what actually fit in staging is removed from the ground. For example, 5 offered
		// with 2 left over means 3 consumed, so the ground stack drops from 5 to 2.
		int consumed = toTake - (leftover?.ResourceCount ?? 0);
		if ( consumed <= 0 )
			return;

		int remaining = total - consumed;
		if ( remaining <= 0 )
			wp.GameObject.Destroy();
		else
		{
			wp.ResourceCount = remaining;
			wp.HostRefreshResourceVisual();
		}

		CommitStagingHost();

		// Each accepted deposit at level 1 immediately tries to start a recipe. Failures are not
		// logged here.
		if ( CampfireLevel == 1 && CookPhaseSync == PhaseIdle )
			HostTryStartCooking();
	}

	private bool HostCanAcceptIngredient( string normalizedId )
	{
		var allowed = CampfireCookingCatalog.GetAllIngredientIdsForLevel( CampfireLevel );
		return allowed.Contains( normalizedId );
	}

	private bool HostTryMergeIntoStaging( InventoryItem item, out InventoryItem leftover )
	{
		leftover = null;
		if ( item == null || !item.IsResource )
			return false;

		var id = GameItemCatalog.NormalizeResourceId( item.ResourceId ?? "" );
		if ( string.IsNullOrEmpty( id ) )
			return false;

		int max = ResourceStackLimits.GetMaxStack( id );
		int cur = _hostStaging.TryGetValue( id, out var c ) ? c : 0;
		// The sum is computed as a long so that a huge stack cannot overflow before it is compared
		// with the stack limit.
		long sum = (long)cur + (long)item.ResourceCount;
		if ( max != int.MaxValue && sum > max )
		{
			// Fills up to the limit and returns the rest as leftover. For example, with a limit of
			// 10, 7 staged and 5 offered, staging becomes 10 and the leftover is 2. It returns
			// false only when nothing at all fits.
			int canAdd = max - cur;
			if ( canAdd <= 0 )
				return false;
			_hostStaging[id] = max;
			leftover = InventoryItem.FromResource( id, item.ResourceCount - canAdd );
			return true;
		}

		_hostStaging[id] = (int)sum;
		return true;
	}

	/// <summary>
	/// Starts a cook from the current staging. Staging must match a recipe exactly; otherwise, at
	/// level 2 or higher with something staged, the whole staging is used up for the spoiled
	/// output. Returns false when nothing is started.
	/// </summary>
	private bool HostTryStartCooking( int minRecipeLevel = 1, bool logFailures = false )
	{
		if ( !GameNetworkAuthority.IsOfflineOrHost )
			return false;
		if ( CookPhaseSync != PhaseIdle )
			return false;

		if ( !TryResolveCooking( minRecipeLevel, out bool exact, out var dto ) || dto == null )
		{
			// Dépôt / trigger : rien à cuire pour l'instant (ex. œufs au niveau ≥ 3, on attend balivo).
			if ( CampfireLevel < 2 || !HostHasAnyStaging() )
			{
				if ( logFailures )
					Log.Info( $"[Campfire] Aucune recette cuisson. level={CampfireLevel}, minRecipeLevel={minRecipeLevel}, staging={CampfireStagingCodec.Encode( _hostStaging )}" );
				return false;
			}

			// Niv. 2, ex. 3 oignons sans pomme de terre : résidu "mauvaise assiette".
			dto = GetBadFallbackRecipe( minRecipeLevel );
			exact = false;
		}

		// For the fallback recipe the required counts are built but not used for consumption,
		// since the else branch clears all staging.
		var req = BuildRequiredDict( dto );
		if ( exact )
		{
			// Exact : consommer selon la recette du catalogue.
			foreach ( var kv in req )
			{
				if ( !_hostStaging.TryGetValue( kv.Key, out var have ) || have < kv.Value )
					return false;
			}
			foreach ( var kv in req )
			{
				var left = _hostStaging[kv.Key] - kv.Value;
				_hostStaging[kv.Key] = left;
				if ( _hostStaging[kv.Key] <= 0 )
					_hostStaging.Remove( kv.Key );
			}
		}
		else
		{
			// Échec : tout le staging sert au résultat raté (pas reliquat de substitution).
			_hostStaging.Clear();
		}

		CommitStagingHost();

		// Cook times of 0.1 seconds or less are replaced by 1 second, so a bad catalog value
		// cannot finish a cook on the same tick.
		float cook = dto.CookSeconds > 0.1f ? dto.CookSeconds : 1f;
		CookingEndsAt = Time.Now + cook;
		CookPhaseSync = PhaseCooking;

		// The recipe's own output is used only for an exact match. The fallback path always yields
		// one unit of the catalog's bad output.
		if ( exact && dto.Output != null && !string.IsNullOrWhiteSpace( dto.Output.ResourceId ) )
		{
			_hostPendingOutputResourceId = GameItemCatalog.NormalizeResourceId( dto.Output.ResourceId.Trim() );
			_hostPendingOutputCount = dto.Output.Count > 0 ? dto.Output.Count : 1;
		}
		else
		{
			_hostPendingOutputResourceId = CampfireCookingCatalog.GetBadOutputResourceId();
			_hostPendingOutputCount = 1;
		}
		return true;
	}

	private bool HostHasAnyStaging()
	{
		foreach ( var kv in _hostStaging )
		{
			if ( kv.Value > 0 )
				return true;
		}
		return false;
	}

	/// <summary>
	/// Provides only a cook duration for a failed cook, because the caller overrides the output. It
	/// picks the first ordered recipe at or above minRecipeLevel that has inputs, or else a generic
	/// 30-second recipe.
	/// </summary>
	private static CampfireRecipeDto GetBadFallbackRecipe( int minRecipeLevel )
	{
		foreach ( var r in CampfireCookingCatalog.GetRecipesOrdered() )
		{
			if ( r != null && r.MinCampfireLevel >= minRecipeLevel && r.Inputs != null && r.Inputs.Count > 0 )
				return r;
		}

		// Sans recette niveau 2 dans le catalogue : fallback générique.
		return new CampfireRecipeDto
		{
			Id = "bad_fallback",
			MinCampfireLevel = minRecipeLevel,
			Priority = int.MinValue,
			CookSeconds = 30f,
			Output = new CampfireRecipeOutputDto
			{
				ResourceId = CampfireCookingCatalog.GetBadOutputResourceId(),
				Count = 1
			}
		};
	}

	/// <summary>
	/// Ignores null entries, blank ids and counts of zero or less. If two inputs normalize to the
	/// same id, the later count replaces the earlier one instead of adding to it.
	/// </summary>
	private static Dictionary<string, int> BuildRequiredDict( CampfireRecipeDto dto )
	{
		var req = new Dictionary<string, int>( System.StringComparer.Ordinal );
		if ( dto?.Inputs == null )
			return req;
		foreach ( var inp in dto.Inputs )
		{
			if ( inp == null || string.IsNullOrWhiteSpace( inp.ResourceId ) || inp.Count <= 0 )
				continue;
			var id = GameItemCatalog.NormalizeResourceId( inp.ResourceId.Trim() );
			req[id] = inp.Count;
		}
		return req;
	}

	/// <summary>
	/// Walks the recipes in catalog order and returns the first one whose level lies between
	/// minRecipeLevel and CampfireLevel and whose inputs exactly equal the staging. Order therefore
	/// decides between recipes that share the same inputs.
	/// </summary>
	private bool TryResolveCooking( int minRecipeLevel, out bool exact, out CampfireRecipeDto dtoOut )
	{
		exact = false;
		dtoOut = null;

		foreach ( var dto in CampfireCookingCatalog.GetRecipesOrdered().ToList() )
		{
			if ( dto == null || dto.MinCampfireLevel > CampfireLevel || dto.MinCampfireLevel < minRecipeLevel )
				continue;
			var req = BuildRequiredDict( dto );
			if ( req.Count == 0 )
				continue;
			if ( TryExactMatch( req, out var ex ) && ex )
			{
				dtoOut = dto;
				exact = true;
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Exact means the same set of ids and equal counts. For example, a recipe needing one egg does
	/// not match two staged eggs, and does not match one egg plus an onion.
	/// </summary>
	private bool TryExactMatch( Dictionary<string, int> req, out bool exact )
	{
		exact = false;
		if ( _hostStaging.Count != req.Count )
			return false;
		foreach ( var kv in req )
		{
			if ( !_hostStaging.TryGetValue( kv.Key, out var have ) || have != kv.Value )
				return false;
		}
		foreach ( var id in _hostStaging.Keys )
		{
			if ( !req.ContainsKey( id ) )
				return false;
		}
		exact = true;
		return true;
	}

	private bool TryFuzzyMatch( Dictionary<string, int> req, out bool fuzzy )
	{
		fuzzy = false;
		foreach ( var id in _hostStaging.Keys )
		{
			if ( !req.ContainsKey( id ) )
				return false;
		}
		if ( TryExactMatch( req, out var ex ) && ex )
			return false;

		foreach ( var kv in req )
		{
			if ( !_hostStaging.TryGetValue( kv.Key, out var have ) || have < kv.Value )
				return false;
		}

		fuzzy = true;
		return true;
	}

	/// <summary>
	/// Matched by child name, so a prefab child or an earlier call is reused and never duplicated.
	/// NetworkMode.Never means each machine builds its own local trigger.
	/// </summary>
	private void EnsureDepositTrigger()
	{
		foreach ( var ch in GameObject.Children )
		{
			if ( ch != null && ch.IsValid && ch.Name == "CampfireDepositVolume" )
				return;
		}

		var go = new GameObject( true, "CampfireDepositVolume" )
		{
			NetworkMode = NetworkMode.Never,
			Parent = GameObject,
			LocalPosition = new Vector3( 0f, 0f, DepositTriggerHalfExtentsLocal.z ),
			LocalRotation = Rotation.Identity,
			LocalScale = Vector3.One
		};
		var col = go.Components.Create<BoxCollider>();
		col.IsTrigger = true;
		// The collider scale is a full size, so the half extents are doubled.
		col.Scale = DepositTriggerHalfExtentsLocal * 2f;
		go.Components.Create<CampfireDepositVolume>();
	}

	/// <summary>Panneau monde : préféré comme enfant nommé <code>CampfireStatusDisplay</code> sur le prefab (modifiable dans l'éditeur). Sinon création minimale au runtime (ex. feu spawné sans prefab).</summary>
	private void EnsureStatusDisplay()
	{
		foreach ( var ch in GameObject.Children )
		{
			if ( ch != null && ch.IsValid && ch.Name == "CampfireStatusDisplay" )
				return;
		}

		var go = new GameObject( true, "CampfireStatusDisplay" )
		{
			NetworkMode = NetworkMode.Never,
			Parent = GameObject,
			LocalPosition = StatusDisplayLocalOffset,
			LocalRotation = Rotation.Identity
		};
		// Scales of 0.01 or less fall back to 1, so the panel cannot collapse to an invisible
		// size.
		var sc = StatusDisplayWorldScale > 0.01f ? StatusDisplayWorldScale : 1f;
		go.LocalScale = new Vector3( sc, sc, sc );
		go.Components.Create<WorldPanel>();
		go.Components.Create<CampfireStatusWorldDisplay>();
	}

	private void EnsureUpgradeVisual()
	{
		foreach ( var ch in GameObject.Children )
		{
			// An existing child named UpgradeVisual is adopted, so a prefab's own mesh replaces
			// the generated grey box.
			if ( ch != null && ch.IsValid && ch.Name == "UpgradeVisual" )
			{
				_upgradeVisualGo = ch;
				return;
			}
		}

		var vis = new GameObject( true, "UpgradeVisual" )
		{
			NetworkMode = NetworkMode.Never,
			Parent = GameObject,
			LocalPosition = UpgradeVisualLocalOffset,
			LocalRotation = Rotation.Identity,
			LocalScale = new Vector3( 0.35f, 0.35f, 0.22f )
		};
		var mr = vis.Components.Create<ModelRenderer>();
		mr.Model = Model.Load( DevBoxModel );
		mr.Tint = new Color( 0.55f, 0.55f, 0.58f, 1f );
		_upgradeVisualGo = vis;
		// Visible only from level 2 on. Level changes later go through ApplyUpgradeVisualEnabled.
		_upgradeVisualGo.Enabled = CampfireLevel >= 2;
	}

	private void ApplyUpgradeVisualEnabled()
	{
		var g = _upgradeVisualGo;
		// Does nothing if the visual was never created or has already been destroyed.
		if ( g != null && g.IsValid )
			_upgradeVisualGo.Enabled = CampfireLevel >= 2;
	}

	private void OnCampfireLevelChanged( int oldValue, int newValue )
	{
		ApplyUpgradeVisualEnabled();
	}

	/// <summary>Host : vide staging / plat prêt / cuisson en cours vers le sol (destruction wagon).</summary>
	public void HostForceDumpContentsForDestruction( Vector3 worldOrigin, ref int scatterIndex )
	{
		if ( !GameNetworkAuthority.IsOfflineOrHost )
			return;

		if ( CookPhaseSync == PhaseReady )
		{
			var id = ReadyResourceId?.Trim() ?? "";
			int count = ReadyCount;
			if ( !string.IsNullOrEmpty( id ) && count > 0 )
			{
				var item = InventoryItem.FromResource( id, count );
				if ( item != null )
					WagonBuildDestructionDrops.SpawnInventoryItemScatter( Scene, worldOrigin, ref scatterIndex, item );
			}
		}
		else if ( CookPhaseSync == PhaseCooking )
		{
			// Cuisson en cours : récupérer la sortie prévue (pas seulement le staging).
			var id = _hostPendingOutputResourceId?.Trim() ?? "";
			int count = _hostPendingOutputCount;
			if ( !string.IsNullOrEmpty( id ) && count > 0 )
			{
				var item = InventoryItem.FromResource( id, count );
				if ( item != null )
					WagonBuildDestructionDrops.SpawnInventoryItemScatter( Scene, worldOrigin, ref scatterIndex, item );
			}
		}

		foreach ( var kv in _hostStaging.ToList() )
		{
			if ( kv.Value <= 0 )
				continue;
			var item = InventoryItem.FromResource( kv.Key, kv.Value );
			if ( item != null )
				WagonBuildDestructionDrops.SpawnInventoryItemScatter( Scene, worldOrigin, ref scatterIndex, item );
		}

		// After dropping everything, every phase, ready and pending field is reset, so the
		// component is left idle and empty.
		_hostStaging.Clear();
		CommitStagingHost();
		CookPhaseSync = PhaseIdle;
		ReadyResourceId = "";
		ReadyCount = 0;
		CookingEndsAt = 0f;
		_hostPendingOutputResourceId = "";
		_hostPendingOutputCount = 0;
	}

	protected override void OnDestroy()
	{
		_upgradeVisualGo = null;
		base.OnDestroy();
	}
}
