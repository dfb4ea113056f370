/*
 * Runs a host-authoritative furnace. It gathers dropped resource pickups into a staging tally and
 * starts a timed smelt only when that tally equals one recipe's inputs exactly. When the smelt is
 * done, it hands the output back as a ground pickup. Clients send interact and hold requests to
 * the host through RPCs, which recheck the caller's distance before calling the same host methods.
 * The host keeps the real tally in _hostStaging and publishes it as StagingBlob after each change,
 * and proxies decode that blob into _proxyStaging for labels and UI. The phase goes Idle, then
 * Smelting on interact, then Ready when the timer runs out in fixed update, then back to Idle on
 * collect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sandbox;

[Title( "Metal Furnace Buildable" )]
[Description( "Four à métaux wagon : staging par dépôt ; <span style=\"color: #4EC9B0;\">MetalFurnaceBuildable</span>.<span style=\"color: #DCDCAA;\">Interact</span>(<span style=\"color: #4EC9B0;\">GameObject</span>) lance une fusion seulement si la recette JSON matche exactement ; maintenir <code style=\"color: #DCDCDC; background-color: #111111; padding: 4px;\">Use</code> vide le staging en <span style=\"color: #4EC9B0;\">MetalFurnaceBuildable</span>.<span style=\"color: #DCDCDC;\">PhaseIdle</span> uniquement." )]
public sealed class MetalFurnaceBuildable : InteractableBase, IHoldInteractable
{
	private const string DevBoxModel = "models/dev/box.vmdl";
	/// <summary>
	/// These are the values held by SmeltPhaseSync. Idle accepts deposits and the hold-dump,
	/// Smelting waits for SmeltingEndsAt, and Ready holds the output until an interact collects it.
	/// </summary>
	private const int PhaseIdle = 0;
	private const int PhaseSmelting = 1;
	private const int PhaseReady = 2;

	/// <summary>
	/// This limit is checked locally by CanInteract and again by both host RPCs against the
	/// resolved caller's position.
	/// </summary>
	[Property, Range( 40f, 900f )] public float InteractMaxDistance { get; set; } = 420f;
	[Property, Range( 0.2f, 5f )] public float HoldClearSeconds { get; set; } = 1f;
	/// <summary>
	/// These are half sizes. The trigger box is built at twice this size and centred at z = half.z,
	/// so its bottom sits at the furnace origin. The same values also size the overlap scan and its
	/// widened bounds check.
	/// </summary>
	[Property] public Vector3 DepositTriggerHalfExtentsLocal { get; set; } = new( 22f, 22f, 16f );
	[Property] public Vector3 StatusDisplayLocalOffset { get; set; } = new( 0f, 0f, 52f );
	[Property] public float StatusDisplayWorldScale { get; set; } = 5f;
	/// <summary>
	/// Sets the seconds between host scans for resource pickups left inside the deposit area, and
	/// only while Idle.
	/// </summary>
	[Property, Range( 0.05f, 1f )] public float DepositRetryInterval { get; set; } = 0.15f;

	/// <summary>Point fixe de vidage, en local four, placé hors du volume de dépôt.</summary>
	[Property] public Vector3 DumpOutputLocalOffset { get; set; } = new( 86f, 0f, 18f );

	/// <summary>
	/// Precedence is Ready, then Smelting, then staged contents, so a finished output always shows
	/// the collect prompt.
	/// </summary>
	public override string InteractLabel
	{
		get
		{
			if ( SmeltPhaseSync == PhaseReady )
				return "Récupérer le métal (E)";
			if ( SmeltPhaseSync == PhaseSmelting )
				return "Fusion en cours…";
			if ( HasStagingForUi() )
				return "Lancer la fusion (E) — maintenir E : vider";
			return "Four à métaux (E)";
		}
	}

	/// <summary>
	/// Only the host writes this, through CommitStagingHost. The setter calls OnStagingBlobChanged
	/// only on a real change, and that handler returns at once on the host, so in practice it
	/// refreshes only the proxy tally.
	/// </summary>
	[Sync( SyncFlags.FromHost ), ChangeAttribute( nameof( OnStagingBlobChanged ) )]
	public string StagingBlob
	{
		get => _stagingBlob;
		set { var old = _stagingBlob; _stagingBlob = value; if ( old != value ) OnStagingBlobChanged( old, value ); }
	}

	private string _stagingBlob = "";

	[Sync( SyncFlags.FromHost )] public int SmeltPhaseSync { get; set; } = PhaseIdle;
	/// <summary>
	/// This is a Time.Now deadline in seconds. 0 means no timer is running, and the fixed-update
	/// check depends on that.
	/// </summary>
	[Sync( SyncFlags.FromHost )] public float SmeltingEndsAt { get; set; }
	[Sync( SyncFlags.FromHost )] public string ReadyResourceId { get; set; } = "";
	[Sync( SyncFlags.FromHost )] public int ReadyCount { get; set; }

	/// <summary>
	/// The host's staged counts, keyed by normalized resource id. Smelting removes entries that
	/// reach zero, and dumps, pickup collection and destruction clear them.
	/// </summary>
	private readonly Dictionary<string, int> _hostStaging = new( StringComparer.Ordinal );
	/// <summary>
	/// This is replaced as a whole on every blob change, never edited in place.
	/// </summary>
	private Dictionary<string, int> _proxyStaging = new( StringComparer.Ordinal );
	/// <summary>
	/// The output is chosen when smelting starts and moved into ReadyResourceId and ReadyCount at
	/// finish. It stays host-only so a destruction mid-smelt can still drop it.
	/// </summary>
	private string _hostPendingOutputResourceId = "";
	private int _hostPendingOutputCount;
	/// <summary>
	/// The hold-dump sets this deadline so items it throws out are not pulled straight back in
	/// before they leave the area.
	/// </summary>
	private float _hostSuppressDepositsUntil;
	private TimeSince _sinceDepositRetry;

	/// <summary>
	/// The hold action is only offered while Idle with at least one positive staged count.
	/// </summary>
	public bool CanStartHoldInteract( GameObject interactor )
	{
		if ( !CanInteract( interactor ) )
			return false;
		if ( SmeltPhaseSync != PhaseIdle )
			return false;
		return HasStagingForUi();
	}

	/// <summary>
	/// Applies the same local ownership checks as Interact. A networked client forwards the request
	/// as an argument-less RPC, and the host or an offline game dumps directly.
	/// </summary>
	public void OnHoldInteractComplete( GameObject interactor )
	{
		var pc = interactor.Components.Get<PlayerController>( FindMode.InSelf | FindMode.InAncestors );
		if ( pc == null || pc.IsProxy )
			return;
		if ( Connection.Local != null && pc.Network?.Owner != Connection.Local )
			return;
		if ( Networking.IsActive && !Networking.IsHost )
		{
			RpcHostHoldDump();
			return;
		}
		HostHoldDump( pc );
	}

	[Rpc.Host( NetFlags.Reliable )]
	private void RpcHostHoldDump()
	{
		if ( !Networking.IsHost )
			return;
		// The player is found from the RPC sender, not from anything the client sent, and the
		// distance is checked again on the host.
		var caller = Rpc.Caller;
		if ( caller == null )
			return;
		var pc = ScenePlayerRegistry.FindByOwner( GameObject.Scene, caller );
		if ( pc == null || (pc.WorldPosition - WorldPosition).Length > InteractMaxDistance )
			return;
		HostHoldDump( pc );
	}

	/// <summary>
	/// Throws every staged stack out of the dump point as a pickup, then empties the tally. The
	/// Idle check means inputs already taken by a smelt are never dumped here.
	/// </summary>
	private void HostHoldDump( PlayerController pc )
	{
		if ( !GameNetworkAuthority.IsOfflineOrHost )
			return;
		if ( SmeltPhaseSync != PhaseIdle )
			return;
		if ( !HasAnyStagingHost() )
			return;

		// Sets a 0.75 s window in which HostTryAbsorbWorldPickup refuses everything, so the
		// spawned stacks can fly clear.
		_hostSuppressDepositsUntil = Time.Now + 0.75f;

		// Uses the horizontal part of the furnace's forward direction. If the furnace points
		// straight up or down that part is almost zero, so world forward is used instead.
		var outward = WorldRotation.Forward.WithZ( 0f );
		if ( outward.LengthSquared < 0.0001f )
			outward = Vector3.Forward;
		else
			outward = outward.Normal;

		// Iterates over a snapshot, so the dictionary can be cleared afterwards without touching a
		// live enumeration.
		foreach ( var kv in _hostStaging.ToList() )
		{
			var id = kv.Key;
			var n = kv.Value;
			if ( n <= 0 )
				continue;
			var inv = InventoryItem.FromResource( id, n );
			if ( inv == null )
				continue;

			var origin = GameObject.WorldTransform.PointToWorld( DumpOutputLocalOffset );
			var yawRot = Rotation.FromYaw( Random.Shared.NextSingle() * 360f );
			// The random spread is x and y in [-22, 22] and z in [0, 14]. Adding 80 along the
			// outward direction makes every stack drift away from the furnace.
			var impulse = new Vector3(
				(Random.Shared.NextSingle() * 2f - 1f) * 22f,
				(Random.Shared.NextSingle() * 2f - 1f) * 22f,
				Random.Shared.NextSingle() * 14f );
			impulse += outward * 80f;
			var ang = new Vector3(
				(Random.Shared.NextSingle() * 2f - 1f) * 1.2f,
				(Random.Shared.NextSingle() * 2f - 1f) * 1.2f,
				(Random.Shared.NextSingle() * 2f - 1f) * 0.8f );

			WorldPickupSpawner.SpawnAt( Scene, origin, yawRot, inv, impulse, ang );
		}

		// The tally must be cleared before the commit, so the published blob encodes an empty
		// dictionary.
		_hostStaging.Clear();
		CommitStagingHost();
	}

	public override bool CanInteract( GameObject interactor )
	{
		if ( !base.CanInteract( interactor ) )
			return false;
		var pc = interactor.Components.Get<PlayerController>( FindMode.InSelf | FindMode.InAncestors );
		if ( pc == null || pc.IsProxy )
			return false;
		// When Connection.Local is null, as in an offline game, the owner check is skipped.
		if ( Connection.Local != null && pc.Network?.Owner != Connection.Local )
			return false;
		if ( (pc.WorldPosition - WorldPosition).Length > InteractMaxDistance )
			return false;
		return true;
	}

	public override void Interact( GameObject interactor )
	{
		var pc = interactor.Components.Get<PlayerController>( FindMode.InSelf | FindMode.InAncestors );
		if ( pc == null || pc.IsProxy )
			return;
		if ( Connection.Local != null && pc.Network?.Owner != Connection.Local )
			return;
		if ( Networking.IsActive && !Networking.IsHost )
		{
			RpcHostInteract();
			return;
		}
		HostInteract( pc );
	}

	[Rpc.Host( NetFlags.Reliable )]
	private void RpcHostInteract()
	{
		if ( !Networking.IsHost )
			return;
		var caller = Rpc.Caller;
		if ( caller == null )
			return;
		var pc = ScenePlayerRegistry.FindByOwner( GameObject.Scene, caller );
		if ( pc == null || (pc.WorldPosition - WorldPosition).Length > InteractMaxDistance )
			return;
		HostInteract( pc );
	}

	/// <summary>
	/// Dispatches on the phase. Ready collects, Smelting ignores the press, and Idle tries to start
	/// a smelt, logging when no recipe matches.
	/// </summary>
	private void HostInteract( PlayerController pc )
	{
		if ( !GameNetworkAuthority.IsOfflineOrHost )
			return;
		if ( SmeltPhaseSync == PhaseReady )
		{
			HostTryCollectReady( pc );
			return;
		}
		if ( SmeltPhaseSync == PhaseSmelting )
			return;
		HostTryStartSmelting( logFailures: true );
	}

	/// <summary>
	/// Spawns the ready output in front of the furnace and returns to Idle. If the ready id or
	/// count is invalid, or the item cannot be built, the state is still reset and nothing spawns.
	/// </summary>
	private void HostTryCollectReady( PlayerController pc )
	{
		var rid = ReadyResourceId?.Trim() ?? "";
		var n = ReadyCount;
		if ( string.IsNullOrEmpty( rid ) || n <= 0 )
		{
			SmeltPhaseSync = PhaseIdle;
			ReadyResourceId = "";
			ReadyCount = 0;
			HostClearStagingAfterPickup();
			return;
		}

		var inv = InventoryItem.FromResource( rid, n );
		if ( inv == null )
		{
			SmeltPhaseSync = PhaseIdle;
			ReadyResourceId = "";
			ReadyCount = 0;
			HostClearStagingAfterPickup();
			return;
		}

		// Spawns at 28 units forward and 14 up from the furnace origin, with the same random spin
		// and spread as a dump but no outward push.
		var origin = WorldPosition + WorldRotation.Forward * 28f + Vector3.Up * 14f;
		var yawRot = Rotation.FromYaw( Random.Shared.NextSingle() * 360f );
		var impulse = new Vector3(
			(Random.Shared.NextSingle() * 2f - 1f) * 22f,
			(Random.Shared.NextSingle() * 2f - 1f) * 22f,
			Random.Shared.NextSingle() * 14f );
		var ang = new Vector3(
			(Random.Shared.NextSingle() * 2f - 1f) * 1.2f,
			(Random.Shared.NextSingle() * 2f - 1f) * 1.2f,
			(Random.Shared.NextSingle() * 2f - 1f) * 0.8f );
		WorldPickupSpawner.SpawnAt( Scene, origin, yawRot, inv, impulse, ang );

		SmeltPhaseSync = PhaseIdle;
		ReadyResourceId = "";
		ReadyCount = 0;
		HostClearStagingAfterPickup();
	}

	/// <summary>
	/// Commits only when there was something to clear, which avoids a blob write for an already
	/// empty tally.
	/// </summary>
	private void HostClearStagingAfterPickup()
	{
		if ( !GameNetworkAuthority.IsOfflineOrHost )
			return;
		if ( _hostStaging.Count == 0 )
			return;
		_hostStaging.Clear();
		CommitStagingHost();
	}

	/// <summary>
	/// The host rebuilds _hostStaging from the current StagingBlob. A proxy decodes the current
	/// blob so it has a tally before any further change comes in.
	/// </summary>
	protected override void OnStart()
	{
		base.OnStart();
		EnsureDepositTrigger();
		EnsureStatusDisplay();
		if ( GameNetworkAuthority.IsOfflineOrHost )
		{
			_hostStaging.Clear();
			if ( !string.IsNullOrEmpty( StagingBlob ) )
			{
				var d = CampfireStagingCodec.Decode( StagingBlob );
				foreach ( var kv in d )
					_hostStaging[kv.Key] = kv.Value;
			}
		}
		else
			OnStagingBlobChanged( "", StagingBlob ?? "" );
	}

	protected override void OnFixedUpdate()
	{
		base.OnFixedUpdate();
		if ( !GameNetworkAuthority.IsOfflineOrHost )
			return;
		// The SmeltingEndsAt > 0 guard stops a zeroed timer from counting as already expired.
		if ( SmeltPhaseSync == PhaseSmelting && SmeltingEndsAt > 0f && Time.Now >= SmeltingEndsAt )
			HostFinishSmelting();
		else if ( SmeltPhaseSync == PhaseIdle && _sinceDepositRetry >= DepositRetryInterval )
		{
			// Pickups restés dans le volume (posés pendant une fusion ou juste après un vidage).
			_sinceDepositRetry = 0f;
			HostTryAbsorbOverlappingPickup();
		}
	}

	/// <summary>
	/// Math.Max makes ReadyCount at least 1. A recipe with no output leaves ReadyResourceId empty,
	/// and collecting then resets to Idle without spawning anything.
	/// </summary>
	private void HostFinishSmelting()
	{
		SmeltPhaseSync = PhaseReady;
		SmeltingEndsAt = 0f;
		ReadyResourceId = _hostPendingOutputResourceId ?? "";
		ReadyCount = Math.Max( 1, _hostPendingOutputCount );
	}

	private void OnStagingBlobChanged( string oldValue, string newValue )
	{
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
	/// Returns a copy, so callers cannot change either tally.
	/// </summary>
	public Dictionary<string, int> GetStagingForUi()
	{
		if ( GameNetworkAuthority.IsOfflineOrHost )
			return new Dictionary<string, int>( _hostStaging, StringComparer.Ordinal );
		return new Dictionary<string, int>( _proxyStaging, StringComparer.Ordinal );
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

	private bool HasAnyStagingHost()
	{
		foreach ( var kv in _hostStaging )
		{
			if ( kv.Value > 0 )
				return true;
		}
		return false;
	}

	public void HostNotifyPickupDeposit( GameObject hitGo )
	{
		HostTryAbsorbWorldPickup( hitGo );
	}

	/// <summary>
	/// Finds the nearest valid resource pickup that passes both a radius pre-filter and the deposit
	/// bounds, then absorbs it. With the default half extents of 22, the radius is 22 + 36 = 58, or
	/// 3364 squared. It reports success when the pickup was destroyed or its count went down.
	/// </summary>
	private bool HostTryAbsorbOverlappingPickup()
	{
		var half = DepositTriggerHalfExtentsLocal;
		var radiusSq = (MathF.Max( half.x, half.y ) + 36f) * (MathF.Max( half.x, half.y ) + 36f);
		var pos = WorldPosition;
		WorldPickup best = null;
		var bestD = radiusSq;
		foreach ( var wp in Scene.GetAllComponents<WorldPickup>() )
		{
			if ( wp == null || !wp.IsValid || wp.IsProxy )
				continue;
			if ( wp.Kind != ItemGroundKind.Resource || wp.ResourceCount <= 0 )
				continue;
			var d = (wp.WorldPosition - pos).LengthSquared;
			if ( d > bestD )
				continue;
			if ( !IsWorldPointInsideDepositVolume( wp.WorldPosition ) )
				continue;
			best = wp;
			bestD = d;
		}
		if ( best == null )
			return false;
		var before = best.ResourceCount;
		HostTryAbsorbWorldPickup( best.GameObject );
		return !best.IsValid || best.ResourceCount < before;
	}

	/// <summary>
	/// Tests the point in furnace-local space with margins. With the default (22, 22, 16), that
	/// means |x| ≤ 46, |y| ≤ 46 and z between -24 and 16·2+48 = 80.
	/// </summary>
	private bool IsWorldPointInsideDepositVolume( Vector3 worldPoint )
	{
		var half = DepositTriggerHalfExtentsLocal;
		var local = GameObject.WorldTransform.PointToLocal( worldPoint );
		const float overlap = 24f;
		const float belowFloor = 24f;
		return MathF.Abs( local.x ) <= half.x + overlap &&
			MathF.Abs( local.y ) <= half.y + overlap &&
			local.z >= -belowFloor &&
			local.z <= half.z * 2f + 48f;
	}

	/// <summary>
	/// This is the shared absorb path for trigger notifications and periodic scans. It accepts only
	/// resource pickups whose normalized id is an ingredient of some recipe, and only while Idle
	/// and outside the dump suppression window.
	/// </summary>
	private void HostTryAbsorbWorldPickup( GameObject hitGo )
	{
		if ( !GameNetworkAuthority.IsOfflineOrHost )
			return;
		if ( hitGo == null || !hitGo.IsValid )
			return;
		var wp = hitGo.Components.Get<WorldPickup>( FindMode.InSelf | FindMode.InAncestors );
		if ( wp == null || !wp.IsValid || wp.IsProxy )
			return;
		if ( wp.Kind != ItemGroundKind.Resource || wp.ResourceCount <= 0 )
			return;
		if ( SmeltPhaseSync != PhaseIdle )
			return;
		if ( Time.Now < _hostSuppressDepositsUntil )
			return;

		var rid = wp.ResourceId?.Trim() ?? "";
		if ( string.IsNullOrEmpty( rid ) )
			return;
		var key = GameItemCatalog.NormalizeResourceId( rid );
		if ( !MetalFurnaceRecipeCatalog.GetAllIngredientResourceIds().Contains( key ) )
			return;

		var inv = wp.BuildItem();
		if ( inv == null || !inv.IsResource )
			return;
		var want = inv.ResourceCount;
		if ( want <= 0 )
			return;

		if ( !HostTryMergeIntoStaging( inv, out var leftover ) )
			return;
		// For example, with want 5 and 3 slots left, leftover is 2 and consumed is 3, so the
		// pickup stays with 2. If everything is taken, the pickup is destroyed.
		var consumed = want - (leftover?.ResourceCount ?? 0);
		if ( consumed <= 0 )
			return;

		var newWp = want - consumed;
		if ( newWp <= 0 )
			wp.GameObject.Destroy();
		else
		{
			wp.ResourceCount = newWp;
			wp.HostRefreshResourceVisual();
		}

		CommitStagingHost();
	}

	/// <summary>
	/// Caps each id at the largest count any single recipe needs for it. For example, with a max of
	/// 4, 3 already staged and an item of 5, it takes 1, stages 4 and returns a leftover of 4. It
	/// returns false when the id is not needed or is already full.
	/// </summary>
	private bool HostTryMergeIntoStaging( InventoryItem item, out InventoryItem leftover )
	{
		leftover = null;
		if ( item == null || !item.IsResource )
			return false;
		var id = GameItemCatalog.NormalizeResourceId( item.ResourceId ?? "" );
		if ( string.IsNullOrEmpty( id ) )
			return false;

		var maxIn = GetMaxRecipeInputCount( id );
		if ( maxIn <= 0 )
			return false;

		_hostStaging.TryGetValue( id, out var have );
		var cap = maxIn - have;
		if ( cap <= 0 )
			return false;

		var take = Math.Min( item.ResourceCount, cap );
		_hostStaging[id] = have + take;

		if ( take < item.ResourceCount )
			leftover = InventoryItem.FromResource( id, item.ResourceCount - take );
		return true;
	}

	/// <summary>
	/// Returns 0 for ids that no recipe uses, and the caller treats that as a rejection.
	/// </summary>
	private static int GetMaxRecipeInputCount( string normalizedResourceId )
	{
		if ( string.IsNullOrWhiteSpace( normalizedResourceId ) )
			return 0;
		var max = 0;
		foreach ( var dto in MetalFurnaceRecipeCatalog.GetRecipesOrdered() )
		{
			var req = BuildRequiredDict( dto );
			if ( req.TryGetValue( normalizedResourceId, out var n ) && n > max )
				max = n;
		}
		return max;
	}

	private bool HostTryStartSmelting( bool logFailures )
	{
		if ( !GameNetworkAuthority.IsOfflineOrHost )
			return false;
		if ( SmeltPhaseSync != PhaseIdle )
			return false;
		if ( !TryResolveExactSmelting( out var dto ) || dto == null )
		{
			if ( logFailures && HasAnyStagingHost() )
				Log.Info( $"[MetalFurnace] Aucune recette exacte pour staging={CampfireStagingCodec.Encode( _hostStaging )}" );
			return false;
		}

		// Checks every requirement again before anything is deducted, so a failure cannot leave
		// the tally partly consumed.
		var req = BuildRequiredDict( dto );
		foreach ( var kv in req )
		{
			if ( !_hostStaging.TryGetValue( kv.Key, out var have ) || have < kv.Value )
				return false;
		}

		// Because the match was exact, every entry drops to zero and is removed, so staging is
		// empty when this is committed.
		foreach ( var kv in req )
		{
			var key = kv.Key;
			var have = _hostStaging[key];
			_hostStaging[key] = have - kv.Value;
			if ( _hostStaging[key] <= 0 )
				_hostStaging.Remove( key );
		}
		CommitStagingHost();

		// A CookSeconds of 0.1 or less, or a missing value, becomes a 1-second smelt.
		var cook = dto.CookSeconds > 0.1f ? dto.CookSeconds : 1f;
		SmeltingEndsAt = Time.Now + cook;
		SmeltPhaseSync = PhaseSmelting;

		// With no output id, the pending output is empty and count 0, which later gives an empty
		// ready state.
		if ( dto.Output != null && !string.IsNullOrWhiteSpace( dto.Output.ResourceId ) )
		{
			_hostPendingOutputResourceId = GameItemCatalog.NormalizeResourceId( dto.Output.ResourceId.Trim() );
			_hostPendingOutputCount = dto.Output.Count > 0 ? dto.Output.Count : 1;
		}
		else
		{
			_hostPendingOutputResourceId = "";
			_hostPendingOutputCount = 0;
		}

		return true;
	}

	/// <summary>
	/// Skips null inputs, blank ids and non-positive counts. If an id appears more than once, the
	/// last count wins rather than being added up.
	/// </summary>
	private static Dictionary<string, int> BuildRequiredDict( MetalFurnaceRecipeDto dto )
	{
		var req = new Dictionary<string, int>( StringComparer.Ordinal );
		if ( dto?.Inputs == null )
			return req;
		foreach ( var inp in dto.Inputs )
		{
			if ( inp == null || string.IsNullOrWhiteSpace( inp.ResourceId ) || inp.Count <= 0 )
				continue;
			var key = GameItemCatalog.NormalizeResourceId( inp.ResourceId.Trim() );
			req[key] = inp.Count;
		}
		return req;
	}

	/// <summary>
	/// Picks the first recipe in catalog order whose requirements match the staging exactly.
	/// Recipes with no usable inputs are skipped.
	/// </summary>
	private bool TryResolveExactSmelting( out MetalFurnaceRecipeDto dtoOut )
	{
		dtoOut = null;
		foreach ( var dto in MetalFurnaceRecipeCatalog.GetRecipesOrdered() )
		{
			if ( dto == null )
				continue;
			var req = BuildRequiredDict( dto );
			if ( req.Count == 0 )
				continue;
			if ( !TryExactMatch( req ) )
				continue;
			dtoOut = dto;
			return true;
		}
		return false;
	}

	/// <summary>
	/// Requires the same number of keys, the same count for every required key, and no extra staged
	/// key. For example, staging {a:2, b:1} fails against {a:2} on the key count, and {a:3} fails
	/// on the value.
	/// </summary>
	private bool TryExactMatch( Dictionary<string, int> req )
	{
		if ( _hostStaging.Count != req.Count )
			return false;
		foreach ( var kv in req )
		{
			if ( !_hostStaging.TryGetValue( kv.Key, out var have ) )
				return false;
			if ( have != kv.Value )
				return false;
		}
		foreach ( var key in _hostStaging.Keys )
		{
			if ( !req.ContainsKey( key ) )
				return false;
		}
		return true;
	}

	/// <summary>
	/// Does nothing if a child with this name already exists. NetworkMode.Never means each peer
	/// builds its own local trigger instead of receiving one over the network.
	/// </summary>
	private void EnsureDepositTrigger()
	{
		foreach ( var c in GameObject.Children )
		{
			if ( c != null && c.IsValid && c.Name == "MetalFurnaceDepositVolume" )
				return;
		}

		var go = new GameObject( true, "MetalFurnaceDepositVolume" )
		{
			NetworkMode = NetworkMode.Never,
			Parent = GameObject
		};
		go.LocalPosition = new Vector3( 0f, 0f, DepositTriggerHalfExtentsLocal.z );
		go.LocalRotation = Rotation.Identity;
		go.LocalScale = Vector3.One;

		var col = go.Components.Create<BoxCollider>( true );
		col.IsTrigger = true;
		col.Scale = DepositTriggerHalfExtentsLocal * 2f;
		go.Components.Create<MetalFurnaceDepositVolume>( true );
	}

	/// <summary>
	/// Also keyed by child name, and local to each peer. A scale of 0.01 or less falls back to 1.
	/// </summary>
	private void EnsureStatusDisplay()
	{
		foreach ( var c in GameObject.Children )
		{
			if ( c != null && c.IsValid && c.Name == "MetalFurnaceStatusDisplay" )
				return;
		}

		var go = new GameObject( true, "MetalFurnaceStatusDisplay" )
		{
			NetworkMode = NetworkMode.Never,
			Parent = GameObject,
			LocalPosition = StatusDisplayLocalOffset,
			LocalRotation = Rotation.Identity
		};
		var wso = StatusDisplayWorldScale > 0.01f ? StatusDisplayWorldScale : 1f;
		go.LocalScale = new Vector3( wso, wso, wso );
		go.Components.Create<WorldPanel>( true );
		go.Components.Create<MetalFurnaceStatusWorldDisplay>( true );
	}

	/// <summary>Host : vide staging / lingot prêt / fusion en cours vers le sol (destruction wagon).</summary>
	public void HostForceDumpContentsForDestruction( Vector3 worldOrigin, ref int scatterIndex )
	{
		if ( !GameNetworkAuthority.IsOfflineOrHost )
			return;

		// Drops the ready output, or the pending output while smelting so the inputs already
		// consumed are not lost. It then drops any staged stacks and resets every phase field to
		// Idle. scatterIndex is passed by ref so callers can spread drops across several calls.
		if ( SmeltPhaseSync == PhaseReady )
		{
			var rid = ReadyResourceId?.Trim() ?? "";
			var n = ReadyCount;
			if ( !string.IsNullOrEmpty( rid ) && n > 0 )
			{
				var inv = InventoryItem.FromResource( rid, n );
				if ( inv != null )
					WagonBuildDestructionDrops.SpawnInventoryItemScatter( Scene, worldOrigin, ref scatterIndex, inv );
			}
		}
		else if ( SmeltPhaseSync == PhaseSmelting )
		{
			var rid = _hostPendingOutputResourceId?.Trim() ?? "";
			var n = _hostPendingOutputCount;
			if ( !string.IsNullOrEmpty( rid ) && n > 0 )
			{
				var inv = InventoryItem.FromResource( rid, n );
				if ( inv != null )
					WagonBuildDestructionDrops.SpawnInventoryItemScatter( Scene, worldOrigin, ref scatterIndex, inv );
			}
		}

		foreach ( var kv in _hostStaging.ToList() )
		{
			if ( kv.Value <= 0 )
				continue;
			var inv = InventoryItem.FromResource( kv.Key, kv.Value );
			if ( inv != null )
				WagonBuildDestructionDrops.SpawnInventoryItemScatter( Scene, worldOrigin, ref scatterIndex, inv );
		}

		_hostStaging.Clear();
		CommitStagingHost();
		SmeltPhaseSync = PhaseIdle;
		ReadyResourceId = "";
		ReadyCount = 0;
		SmeltingEndsAt = 0f;
		_hostPendingOutputResourceId = "";
		_hostPendingOutputCount = 0;
	}
}
