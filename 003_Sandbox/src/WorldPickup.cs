/*
 * A ground item that a player picks up by interacting with it. The host writes the item into
 * synced fields (weapon, ammo or resource), and every peer rebuilds the "Visual" child's mesh,
 * tint, scale and collider whenever a key built from those fields changes. On start, the host can
 * seed a default resource, and the object gets a pulse component and a local billboard icon child.
 * A non-host client sends its pickup request to the host by RPC. The host checks the distance,
 * grants the item to the calling player's owner and destroys the pickup, while offline or host
 * play adds the item straight to the interactor's inventory.
 */
using System;
using System.Linq;
using System.Text.Json;
using Sandbox;

/// <summary>
/// Loot au sol : ramassage par interaction ; payload répliqué depuis le host.
/// </summary>
public sealed class WorldPickup : InteractableBase
{
	private const string LogModelPath = "model/items/log.vmdl";
	private const string PlankModelPath = "model/items/plank.vmdl";
	private const string DefaultPickupModelPath = "models/dev/box.vmdl";
	private static readonly Color DefaultPickupTint = new Color( 0.85f, 0.75f, 0.35f, 1f );
	/// <summary>
	/// The icon child is built on each peer by EnsurePickupWorldIcon, so it is never networked
	/// itself.
	/// </summary>
	private const NetworkMode LocalWorldVisualNetworkMode = NetworkMode.Never;

	/// <summary>
	/// Kind decides which of the fields below matter; ApplyItemFromHost zeroes or empties the
	/// others.
	/// </summary>
	[Sync( SyncFlags.FromHost )] public ItemGroundKind Kind { get; set; }
	[Sync( SyncFlags.FromHost )] public string WeaponId { get; set; }
	[Sync( SyncFlags.FromHost )] public int MagazineAmmo { get; set; }
	[Sync( SyncFlags.FromHost )] public int AmmoTypeOrdinal { get; set; }
	[Sync( SyncFlags.FromHost )] public int AmmoCount { get; set; }
	[Sync( SyncFlags.FromHost )] public string ResourceId { get; set; }
	[Sync( SyncFlags.FromHost )] public int ResourceCount { get; set; }

	/// <summary>ResourceId pré-configuré (ex. prefab pierre). Host uniquement si pas déjà défini par <see cref="ApplyItemFromHost"/>.</summary>
	[Property] public string DefaultResourceId { get; set; }
	/// <summary>
	/// TryApplyDefaultResourcePayload clamps this to 1–99 again, so values set from code stay
	/// bounded.
	/// </summary>
	[Property, Range( 1, 99 )] public int DefaultResourceCount { get; set; } = 1;

	/// <summary>
	/// Created lazily for log and plank meshes; for other kinds it is only disabled and then
	/// reused.
	/// </summary>
	private ModelCollider _fittedModelCollider;

	public override string InteractLabel => "Ramasser";

	/// <summary>Pendant le highlight (joueur pointe dessus) : pause le pulse + boost tint via base.
	/// Quand le highlight se retire : restore tint + reprend le pulse.</summary>
	public override void SetInteractionHighlight( bool highlighted )
	{
		if ( !IsValid || GameObject == null || !GameObject.IsValid )
			return;
		var pulse = Components.Get<ShinyPickupPulse>( FindMode.InSelf );
		// Found by the same name that EnsurePickupWorldIcon gives it.
		var icon = GameObject.Children.FirstOrDefault( c =>
			c != null && c.IsValid && c.Name == "PickupWorldIcon" )?.Components.Get<WorldPickupIconDisplay>( false );
		if ( highlighted )
		{
			// The pulse is paused before the base boosts the tint, so it does not fight the
			// highlighted tint.
			pulse?.Pause();
			icon?.SetInteractionOutline( true );
			base.SetInteractionHighlight( true );
		}
		else
		{
			// This is the reverse order: the base restores the tint first, then the pulse resumes
			// from it.
			base.SetInteractionHighlight( false );
			icon?.SetInteractionOutline( false );
			pulse?.Resume();
		}
	}

	/// <summary>
	/// Does what OnStart does, so a caller can seed the payload earlier; it does nothing off host
	/// or when a resource payload already exists.
	/// </summary>
	public void HostApplyDefaultResourceBeforeNetworkSpawn()
	{
		TryApplyDefaultResourcePayload();
	}

	protected override void OnStart()
	{
		// A built key always contains '|' and is never empty, so the first OnUpdate always
		// refreshes.
		_visualCacheKey = "";
		TryApplyDefaultResourcePayload();
		if ( Components.Get<ShinyPickupPulse>( FindMode.InSelf ) == null )
		{
			Components.Create<ShinyPickupPulse>();
		}
		EnsurePickupWorldIcon();
	}

	private void TryApplyDefaultResourcePayload()
	{
		if ( !GameNetworkAuthority.IsOfflineOrHost )
			return;
		if ( string.IsNullOrWhiteSpace( DefaultResourceId ) )
			return;
		// Keeps a resource payload that is already valid, for example one applied by
		// ApplyItemFromHost before OnStart.
		if ( Kind == ItemGroundKind.Resource && ResourceCount > 0 && !string.IsNullOrWhiteSpace( ResourceId ) )
			return;
		// For example, a count of 0 becomes 1 and 150 becomes 99.
		var item = InventoryItem.FromResource( DefaultResourceId.Trim(), Math.Clamp( DefaultResourceCount, 1, 99 ) );
		if ( item != null )
			ApplyItemFromHost( item );
	}

	private string _visualCacheKey = "";

	protected override void OnUpdate()
	{
		string key = BuildVisualCacheKey();
		// Synced changes from the host change the key, which is how clients know to rebuild their
		// visual.
		if ( key == _visualCacheKey ) return;
		RefreshPickupVisual();
		_visualCacheKey = key;
	}

	private string BuildVisualCacheKey()
	{
		// The kind byte and each field joined by '|'; null strings become empty, so null and ""
		// give the same key.
		return $"{(byte)Kind}|{ResourceId ?? ""}|{ResourceCount}|{WeaponId ?? ""}|{MagazineAmmo}|{AmmoTypeOrdinal}|{AmmoCount}";
	}

	/// <summary>
	/// An item that is not a weapon, ammo or resource returns early and leaves every field
	/// unchanged.
	/// </summary>
	public void ApplyItemFromHost( InventoryItem item )
	{
		if ( item == null )
			return;
		if ( item.IsWeapon )
		{
			Kind = ItemGroundKind.Weapon;
			WeaponId = item.Weapon?.Id ?? "";
			MagazineAmmo = item.MagazineAmmo;
			AmmoTypeOrdinal = 0;
			AmmoCount = 0;
			ResourceId = "";
			ResourceCount = 0;
		}
		else if ( item.IsAmmo )
		{
			Kind = ItemGroundKind.Ammo;
			WeaponId = "";
			MagazineAmmo = 0;
			// Expects IsAmmo items to have AmmoType set; BuildItem passes this ordinal back to the
			// codec.
			AmmoTypeOrdinal = (int)item.AmmoType.Value;
			AmmoCount = item.AmmoCount;
			ResourceId = "";
			ResourceCount = 0;
		}
		else if ( item.IsResource )
		{
			Kind = ItemGroundKind.Resource;
			WeaponId = "";
			MagazineAmmo = 0;
			AmmoTypeOrdinal = 0;
			AmmoCount = 0;
			ResourceId = item.ResourceId ?? "";
			ResourceCount = item.ResourceCount;
		}
		else
			return;
		// Storing the key right away stops the next OnUpdate from refreshing a second time.
		RefreshPickupVisual();
		_visualCacheKey = BuildVisualCacheKey();
	}

	/// <summary>
	/// Host : après changement manuel de <see cref="ResourceCount"/> (ex. chantier wagon).
	/// </summary>
	public void HostRefreshResourceVisual()
	{
		if ( !GameNetworkAuthority.IsOfflineOrHost )
			return;
		RefreshPickupVisual();
		_visualCacheKey = BuildVisualCacheKey();
	}

	/// <summary>Position locale du <code>PickupWorldIcon</code> (souvent +Z pour rester au-dessus du sol / de la hitbox).</summary>
	[Property] public Vector3 WorldBillboardLocalOffset { get; set; } = new Vector3( 0, 0, 52 );

	/// <summary>
	/// Ressource <code>log</code> : même mesh que l'ancien prefab, physique standard du pickup.
	/// </summary>
	private void EnsurePickupWorldIcon()
	{
		// Matched by name, so an icon child that already exists is not duplicated.
		foreach ( var child in GameObject.Children )
		{
			if ( child != null && child.IsValid && child.Name == "PickupWorldIcon" )
				return;
		}
		var iconGo = new GameObject( true, "PickupWorldIcon" )
		{
			NetworkMode = LocalWorldVisualNetworkMode,
			Parent = GameObject,
			LocalPosition = WorldBillboardLocalOffset,
			LocalScale = new Vector3( 6f, 6f, 6f ),
		};
		iconGo.Components.Create<WorldPanel>();
		iconGo.Components.Create<WorldPickupIconDisplay>();
	}

	/// <summary>
	/// Puts the icon back at the current offset and the scale of 6 used when it was created.
	/// </summary>
	private void SyncPickupWorldIconTransform()
	{
		foreach ( var child in GameObject.Children )
		{
			if ( child != null && child.IsValid && child.Name == "PickupWorldIcon" )
			{
				child.LocalPosition = WorldBillboardLocalOffset;
				child.LocalScale = new Vector3( 6f, 6f, 6f );
				return;
			}
		}
	}

	private void RefreshPickupVisual()
	{
		// Without a "Visual" child that has a ModelRenderer, nothing changes, but callers still
		// store the new key.
		var visual = GameObject.Children.FirstOrDefault( c => c != null && c.IsValid && c.Name == "Visual" );
		if ( visual == null || !visual.IsValid ) return;
		var r = visual.Components.Get<ModelRenderer>();
		var box = visual.Components.Get<BoxCollider>();
		if ( r == null ) return;

		// Despite its name, validLog holds for any resource with an id and a positive count;
		// iconLog also needs a UI icon path.
		bool validLog = Kind == ItemGroundKind.Resource && ResourceCount > 0 && !string.IsNullOrWhiteSpace( ResourceId );
		bool iconLog = Kind == ItemGroundKind.Resource && validLog
			&& !string.IsNullOrEmpty( ItemUiIcons.TryGetResourceIconPath( ResourceId ) );
		bool placePrefabStyle = Kind == ItemGroundKind.Resource && !string.IsNullOrEmpty( ResourceId )
			&& string.Equals( ResourceId, "log", StringComparison.OrdinalIgnoreCase );
		bool placePlank = Kind == ItemGroundKind.Resource && !string.IsNullOrEmpty( ResourceId )
			&& string.Equals( ResourceId, "plank", StringComparison.OrdinalIgnoreCase );
		bool placeStick = Kind == ItemGroundKind.Resource && !string.IsNullOrEmpty( ResourceId )
			&& string.Equals( ResourceId, "stick", StringComparison.OrdinalIgnoreCase );
		bool pierre = Kind == ItemGroundKind.Resource && !string.IsNullOrEmpty( ResourceId )
			&& string.Equals( ResourceId, "pierre", StringComparison.OrdinalIgnoreCase );

		// Log and plank use real meshes; the box collider is switched off and a ModelCollider
		// fitted to the mesh is used instead.
		if ( placePrefabStyle || placePlank )
		{
			var model = Model.Load( placePrefabStyle ? LogModelPath : PlankModelPath );
			r.Model = model;
			r.Tint = Color.White;
			visual.LocalScale = Vector3.One;
			if ( box != null ) box.Enabled = false;
			if ( _fittedModelCollider == null || !_fittedModelCollider.IsValid )
				_fittedModelCollider = visual.Components.Create<ModelCollider>();
			_fittedModelCollider.Model = model;
			_fittedModelCollider.IsTrigger = false;
			_fittedModelCollider.Enabled = true;
		}
		else if ( pierre )
		{
			// Stone reuses the box model, shrunk and greyed, and turns the box collider back on at
			// 22.
			r.Model = Model.Load( DefaultPickupModelPath );
			r.Tint = new Color( 0.52f, 0.52f, 0.52f, 1f );
			visual.LocalScale = new Vector3( 0.25f, 0.25f, 0.18f );
			if ( _fittedModelCollider != null && _fittedModelCollider.IsValid )
				_fittedModelCollider.Enabled = false;
			if ( box != null )
			{
				box.Enabled = true;
				box.Scale = new Vector3( 22f, 22f, 22f );
			}
		}
		else if ( placeStick )
		{
			r.Model = Model.Load( DefaultPickupModelPath );
			r.Tint = new Color( 0.55f, 0.38f, 0.22f, 1f );
			visual.LocalScale = new Vector3( 0.22f, 0.22f, 0.95f );
			if ( _fittedModelCollider != null && _fittedModelCollider.IsValid )
				_fittedModelCollider.Enabled = false;
			if ( box != null )
			{
				box.Enabled = true;
				box.Scale = new Vector3( 22f, 22f, 22f );
			}
		}
		else
		{
			r.Model = Model.Load( DefaultPickupModelPath );
			r.Tint = DefaultPickupTint;
			visual.LocalScale = Vector3.One;
			if ( _fittedModelCollider != null && _fittedModelCollider.IsValid )
				_fittedModelCollider.Enabled = false;
			if ( box != null )
			{
				box.Enabled = true;
				box.Scale = new Vector3( 22f, 22f, 22f );
			}
		}

		// For example, a stick with count 3 and an icon path hides the renderer and sits at zero,
		// while one without an icon shows it raised by 8. Weapons and ammo always hide it.
		bool pickupKeepsModelRenderer = placePrefabStyle || placePlank || pierre
			|| ( Kind == ItemGroundKind.Resource && validLog && !iconLog );
		r.Enabled = pickupKeepsModelRenderer;
		visual.LocalPosition = pickupKeepsModelRenderer ? new Vector3( 0f, 0f, 8f ) : Vector3.Zero;

		SyncPickupWorldIconTransform();

		// Re-enable pulse pour qu'il snap la position cible immédiatement
		// (sinon le visual part à sa nouvelle pos et reste décalé pendant le lerp).
		var pulse = Components.Get<ShinyPickupPulse>( FindMode.InSelf );
		if ( pulse == null ) pulse = Components.Create<ShinyPickupPulse>();
		// Turning the pulse off and on makes it snap to the new target position.
		pulse.Enabled = false;
		pulse.Enabled = true;
	}

	public InventoryItem BuildItem()
	{
		// Null strings are passed as empty, matching what BuildVisualCacheKey and the grant RPC
		// use.
		return GroundItemCodec.FromParts( (byte)Kind, WeaponId ?? "", MagazineAmmo, AmmoTypeOrdinal, AmmoCount, ResourceId ?? "", ResourceCount );
	}

	public override void Interact( GameObject interactor )
	{
		if ( interactor == null ) return;
		// A networked client never changes inventory itself; the host decides.
		if ( Networking.IsActive && !Networking.IsHost )
		{
			RpcHostAttemptTake();
			return;
		}
		TryGiveAndDestroyLocal( interactor );
	}

	private void TryGiveAndDestroyLocal( GameObject interactor )
	{
		if ( !GameNetworkAuthority.IsOfflineOrHost )
			return;
		var player = interactor.Components.Get<PlayerController>();
		var inv = interactor.Components.Get<PlayerInventory>();
		// If TryAddItem refuses the item, the pickup stays in the world.
		if ( player == null || inv == null ) return;
		var built = BuildItem();
		if ( built == null ) return;
		if ( !inv.TryAddItem( built ) ) return;

		GameObject.Destroy();
	}

	[Rpc.Host]
	private void RpcHostAttemptTake()
	{
		// Checked again inside the RPC so the take only runs on the host.
		if ( !Networking.IsHost )
			return;
		// The player comes from the calling connection, not from an interactor argument.
		var conn = Rpc.Caller;
		if ( conn == null )
			return;
		var player = ScenePlayerRegistry.FindByOwner( GameObject.Scene, conn );
		if ( player == null )
			return;
		// Measured from the player's root to the pickup; this check exists only on this RPC path.
		if ( (player.GameObject.WorldPosition - WorldPosition).Length > HostTakeMaxDistance )
			return;
		var built = BuildItem();
		if ( built == null )
			return;
		// The grant is sent as raw fields and the pickup is destroyed right after, without waiting
		// for the owner to accept it.
		player.RpcOwnerGrantInventoryPickup(
			(byte)Kind,
			WeaponId ?? "",
			MagazineAmmo,
			AmmoTypeOrdinal,
			AmmoCount,
			ResourceId ?? "",
			ResourceCount );
		GameObject.Destroy();
	}

	[Property]
	public float HostTakeMaxDistance { get; set; } = 180f;
}
