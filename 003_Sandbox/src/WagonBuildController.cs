/*
 * Drives the local player's wagon build mode every frame. A toggle action turns the mode on or
 * off, and a camera ray against floor-tagged objects picks a cell on a WagonBuildGrid. A ghost is
 * parented to that grid and tinted by whether the footprint is free, and a left click turns it
 * into a placement request. A destroy sub-mode instead traces against anything, outlines the
 * targeted piece and sends a destroy request once Attack1 has been held long enough on the same
 * cell. Both requests go through an RPC on a networked client and straight to the grid's host
 * method otherwise; the ghost and outline clones are local objects owned here and torn down on any
 * mode change, blocking UI or OnDestroy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sandbox;

/// <summary>
/// <para>
/// Mode construction sur les wagons : <see cref="BuildToggleAction"/> (B par défaut via projet), <see cref="RotateAction"/> (R, souvent Reload),
/// clic gauche pour poser. Fantôme vert/rouge. Sous-mode destruction : <see cref="DestroyModeToggleAction"/> (X par défaut), maintien <code>Attack1</code>.
/// </para>
/// </summary>
[Description( "Mode construction sur les wagons : <span style=\"color: #4EC9B0;\">WagonBuildController</span>.<span style=\"color: #DCDCDC;\">BuildToggleAction</span> (B par défaut via projet), <span style=\"color: #4EC9B0;\">WagonBuildController</span>.<span style=\"color: #DCDCDC;\">RotateAction</span> (R, souvent Reload), clic gauche pour poser. Fantôme vert/rouge. Sous-mode destruction : <span style=\"color: #4EC9B0;\">WagonBuildController</span>.<span style=\"color: #DCDCDC;\">DestroyModeToggleAction</span> (X par défaut), maintien <code style=\"color: #DCDCDC; background-color: #111111; padding: 4px;\">Attack1</code>." )]
public sealed class WagonBuildController : Component
{
	/// <summary>
	/// Polled with Input.Pressed each frame to flip BuildModeActive.
	/// </summary>
	[Property]
	public string BuildToggleAction { get; set; } = "WagonBuild";

	/// <summary>
	/// Each press adds 90 to GhostYawDegrees, wrapping at 360; it is ignored while the build menu
	/// is open.
	/// </summary>
	[Property]
	public string RotateAction { get; set; } = "Reload";

	/// <summary>
	/// Length in world units of both the placement and the destroy traces; a miss within it hides
	/// the ghost or resets the destroy hold.
	/// </summary>
	[Property]
	[Range( 500f, 12000f )]
	public float RaycastMaxDistance { get; set; } = 4000f;

	/// <summary>
	/// Only the placement trace filters on this tag; the destroy trace does not, so it can hit
	/// placed pieces.
	/// </summary>
	[Property]
	public string TrainFloorTag { get; set; } = "train_floor";

	/// <summary>
	/// Read only in build mode with destroy mode off, where each press flips IsBuildMenuOpen.
	/// </summary>
	[Property]
	[DefaultValue( "Attack2" )]
	[Description( "Clic droit en mode construction." )]
	public string BuildMenuAction { get; set; } = "Attack2";

	/// <summary>
	/// Read only while build mode is active, so pressing it outside build mode does nothing.
	/// </summary>
	[Property]
	[DefaultValue( "WagonDestroyMode" )]
	public string DestroyModeToggleAction { get; set; } = "WagonDestroyMode";

	/// <summary>
	/// Seconds Attack1 must stay held on the same target and cell; at the default 0.75 and 60
	/// frames per second that is about 45 frames.
	/// </summary>
	[Property]
	[Range( 0.15f, 3f )]
	[DefaultValue( 0.75f )]
	public float DestroyModeHoldSeconds { get; set; } = 0.75f;

	/// <summary>Vitesse d'angle du fantôme : 0, 90, 180, 270.</summary>
	[Description( "Vitesse d'angle du fantôme : 0, 90, 180, 270." )]
	public int GhostYawDegrees { get; private set; }

	/// <summary>
	/// Mode construction wagon (fantôme actif). Public pour le HUD / autres composants.
	/// </summary>
	public bool BuildModeActive { get; private set; }

	/// <summary>
	/// Sous-mode destruction (uniquement si <see cref="BuildModeActive"/>).
	/// </summary>
	[Description( "Sous-mode destruction (uniquement si <span style=\"color: #4EC9B0;\">WagonBuildController</span>.<span style=\"color: #DCDCDC;\">BuildModeActive</span>)." )]
	public bool DestroyModeActive { get; private set; }

	/// <summary>
	/// Bloc ou équipement choisi avant placement.
	/// </summary>
	[DefaultValue( BuildableType.Cube )]
	[Description( "Bloc ou équipement choisi avant placement." )]
	public BuildableType SelectedBuildable { get; private set; } = BuildableType.Cube;

	/// <summary>
	/// Menu trois onglets (grille).
	/// </summary>
	[Description( "Menu trois onglets (grille)." )]
	public bool IsBuildMenuOpen { get; private set; }

	/// <summary>
	/// Closes the menu without changing the selection; closing never touches destroy mode.
	/// </summary>
	public void CloseBuildMenu()
	{
		SetBuildMenuOpen( false );
	}

	/// <summary>Appelé par HUDBuildMenu.</summary>
	[Description( "Appelé par HUDBuildMenu." )]
	public void SelectBuildableAndCloseMenu( BuildableType type )
	{
		// The selection is stored first so the next EnsureGhostOnGrid sees a kind different from
		// _ghostBuildableKind and rebuilds the ghost.
		SelectedBuildable = type;
		SetBuildMenuOpen( false );
	}

	/// <summary>
	/// Fallback ghost model for single-cell blocks and for any multi-cell kind whose prefab cannot
	/// be cloned.
	/// </summary>
	private const string DevBoxModel = "models/dev/box.vmdl";
	/// <summary>
	/// Edge length the box model is taken to have; ghost scale is GridCellSize divided by this, so
	/// a 100-unit cell gives scale 2.
	/// </summary>
	private const float DevBoxBase = 50f;
	/// <summary>
	/// At full hold progress the outline clones reach scale 1.45, see UpdateDestroyOutlineScale.
	/// </summary>
	private const float DestroyOutlineMaxExtraScale = 0.45f;

	/// <summary>
	/// Local preview, null when hidden; it is either a box with _ghostMr set or a stripped prefab
	/// clone with _ghostMr null.
	/// </summary>
	private GameObject _ghost;
	private ModelRenderer _ghostMr;
	/// <summary>Prefab scierie / atelier / caisse / feu de camp / fourneau fer (pas une box 50 u.).</summary>
	private bool _ghostIsSawmillPrefab;
	/// <summary>
	/// Each of these flags is true only while _ghost is the matching prefab clone; EnsureCubeGhost
	/// and UpdateGhostHidden reset all of them together.
	/// </summary>
	private bool _ghostIsWoodenChestPrefab;
	private bool _ghostIsWorkbenchPrefab;
	private bool _ghostIsCampfirePrefab;
	private bool _ghostIsMetalFurnacePrefab;
	/// <summary>Type du fantôme courant (cube, bois, scierie…), ou -1 si aucun.</summary>
	private BuildableType _ghostBuildableKind = (BuildableType)( -1 );
	/// <summary>
	/// Result of the last footprint test in RunBuildPreviewAndPlace; the tint code reads it, and so
	/// does the click gate for placement.
	/// </summary>
	private bool _previewValid;
	/// <summary>
	/// Target, grid and cell the current hold counts toward; a change in any of them restarts
	/// _destroyHoldAccum at zero.
	/// </summary>
	private GameObject _destroyHoldRoot;
	/// <summary>
	/// Seconds of uninterrupted Attack1 on the current target.
	/// </summary>
	private float _destroyHoldAccum;
	private WagonBuildGrid _destroyHoldGrid;
	private int _destroyCx;
	private int _destroyCy;

	/// <summary>
	/// Root whose renderers were cloned into _destroyOutlineObjects, letting EnsureDestroyOutline
	/// skip rebuilding while the target stays the same.
	/// </summary>
	private GameObject _destroyOutlineRoot;
	/// <summary>
	/// One clone per enabled renderer under the target, each parented to its source object so it
	/// follows it.
	/// </summary>
	private readonly List<GameObject> _destroyOutlineObjects = new();

	/// <summary>
	/// The order of checks matters: modal UI and focus drop build mode and return before any input
	/// is read, while inventory and chest UI only switch the mode off and then fall through to the
	/// toggle check.
	/// </summary>
	protected override void OnUpdate()
	{
		// Only the owning peer reads input and builds the ghost; proxies skip the whole update.
		if ( IsProxy )
			return;

		// Leaving build mode here also closes the menu and destroy mode through SetBuildMode; the
		// ghost is hidden whether or not the mode was on.
		if ( HUDHelper.IsAnyModalUiOpen )
		{
			if ( BuildModeActive )
				SetBuildMode( false );
			UpdateGhostHidden();
			return;
		}

		// Feu de camp (focus) : même règle que coffre / four — pas de build par-dessus le menu.
		var focus = Components.Get<PlayerFocusController>();
		if ( focus != null && focus.IsFocused )
		{
			if ( BuildModeActive )
				SetBuildMode( false );
			UpdateGhostHidden();
			return;
		}

		if ( HUDHelper.IsInventoryVisible && BuildModeActive )
			SetBuildMode( false );

		if ( HUDHelper.IsChestStorageUiOpen && BuildModeActive )
			SetBuildMode( false );

		if ( TryPressedBuildToggle() )
			SetBuildMode( !BuildModeActive );

		// Outside build mode the ghost is destroyed each frame; UpdateGhostHidden does nothing
		// harmful when there is no ghost.
		if ( !BuildModeActive )
		{
			UpdateGhostHidden();
			return;
		}

		// Destroy mode toggles only inside build mode; turning it on closes the build menu.
		if ( Input.Pressed( DestroyModeToggleAction ) )
			SetDestroyMode( !DestroyModeActive );

		// Destroy mode hides the placement ghost and skips the menu, rotate and placement inputs
		// entirely.
		if ( DestroyModeActive )
		{
			UpdateGhostHidden();
			RunDestroyHold();
			return;
		}

		if ( Input.Pressed( BuildMenuAction ) )
			SetBuildMenuOpen( !IsBuildMenuOpen );

		// Example: 270 becomes (270 + 90) % 360 = 0, so the yaw cycles 0, 90, 180, 270.
		if ( Input.Pressed( RotateAction ) && !IsBuildMenuOpen )
			GhostYawDegrees = ( GhostYawDegrees + 90 ) % 360;

		RunBuildPreviewAndPlace();
	}

	/// <summary>
	/// Any switch, on or off, drops hold progress and the outline, so a new sub-mode never starts
	/// partly charged.
	/// </summary>
	private void SetDestroyMode( bool on )
	{
		DestroyModeActive = on;
		_destroyHoldRoot = null;
		_destroyHoldAccum = 0f;
		_destroyHoldGrid = null;
		ClearDestroyOutline();
		if ( on )
			SetBuildMenuOpen( false );
	}

	/// <summary>
	/// Per-frame destroy targeting runs in order: a main camera ray from the mouse, a grid lookup
	/// on the hit object or its ancestors, target resolution by the grid, a reach check against the
	/// player, then hold accumulation. Any failure clears progress and the outline.
	/// </summary>
	private void RunDestroyHold()
	{
		var scene = Scene;
		// Picks the first enabled main camera in the scene; with none there is nothing to aim
		// with.
		var cam = scene?.GetAllComponents<CameraComponent>()?.FirstOrDefault( c =>
			c != null && c.IsValid && c.Enabled && c.IsMainCamera );
		if ( cam == null )
		{
			ResetDestroyHold( true );
			return;
		}

		var mouse = Mouse.Position;
		var ray = cam.ScreenPixelToRay( mouse );
		// Ignores this object's own hierarchy so the player never blocks the ray; there is no tag
		// filter, unlike the placement trace.
		var tr = Scene.Trace
			.Ray( ray, RaycastMaxDistance )
			.IgnoreGameObjectHierarchy( GameObject )
			.Run();

		if ( !tr.Hit || tr.GameObject == null || !tr.GameObject.IsValid )
		{
			ResetDestroyHold( true );
			return;
		}

		var grid = tr.GameObject.Components.Get<WagonBuildGrid>( FindMode.EverythingInSelfAndAncestors );
		// The grid maps the hit to a piece root and its cell; a hit on a grid with no removable
		// piece there fails at this point.
		if ( grid == null || !grid.IsValid || !grid.TryResolveDestroyTargetFromHit( tr, out var target, out int cx, out int cy ) )
		{
			ResetDestroyHold( true );
			return;
		}

		var pc = Components.Get<PlayerController>();
		// Reach is measured from the PlayerController on this object to the target root, with the
		// grid's HostPlaceMaxDistance as the limit; a missing controller cancels.
		if ( pc == null || ( pc.WorldPosition - target.WorldPosition ).Length > grid.HostPlaceMaxDistance )
		{
			ResetDestroyHold( true );
			return;
		}

		// Built even when Attack1 is not held, so hovering already shows which piece would be
		// removed.
		EnsureDestroyOutline( target );

		if ( Input.Down( "Attack1" ) )
		{
			// Moving to another piece, grid or cell restarts the timer from zero.
			if ( _destroyHoldRoot != target || _destroyHoldGrid != grid || _destroyCx != cx || _destroyCy != cy )
			{
				_destroyHoldRoot = target;
				_destroyHoldGrid = grid;
				_destroyCx = cx;
				_destroyCy = cy;
				_destroyHoldAccum = 0f;
			}

			_destroyHoldAccum += Time.Delta;
			// Progress from 0 to 1 drives the outline growth; a near-zero hold time counts as full
			// progress at once. Example: 0.375 s held out of 0.75 gives 0.5, and a scale of 1 +
			// 0.5 × 0.45 = 1.225.
			var t01 = DestroyModeHoldSeconds > 0.001f
				? Math.Clamp( _destroyHoldAccum / DestroyModeHoldSeconds, 0f, 1f )
				: 1f;
			UpdateDestroyOutlineScale( t01 );
			if ( _destroyHoldAccum >= DestroyModeHoldSeconds )
			{
				// A networked client asks the host through an RPC; a host or offline game calls
				// the host method directly with this player's controller.
				if ( Networking.IsActive && !Networking.IsHost )
					grid.RpcHostTryDestroy( cx, cy );
				else
					grid.HostTryDestroyAtCellForPlayer( pc, cx, cy );
				// Progress and outline are cleared after a request, so keeping the button down
				// starts a fresh count on whatever is under the cursor next frame.
				ResetDestroyHold( true );
			}
		}
		else
		{
			// Releasing keeps the hover outline but drops progress and shrinks the outline back to
			// scale 1.
			ResetDestroyHold( false );
			UpdateDestroyOutlineScale( 0f );
		}
	}

	/// <summary>
	/// Passing false lets the hover outline survive a release; true is used when the target is lost
	/// or a request was sent. _destroyCx and _destroyCy are left as they are, because the null root
	/// already forces a restart on the next hold.
	/// </summary>
	private void ResetDestroyHold( bool clearOutline )
	{
		_destroyHoldRoot = null;
		_destroyHoldAccum = 0f;
		_destroyHoldGrid = null;
		if ( clearOutline )
			ClearDestroyOutline();
	}

	/// <summary>
	/// Clones each enabled renderer under root with the red outline material; it skips work when
	/// the same root is already outlined and creates nothing if the material is unavailable.
	/// </summary>
	private void EnsureDestroyOutline( GameObject root )
	{
		// The count check means a root whose earlier attempt produced no clones is tried again
		// each frame.
		if ( root == _destroyOutlineRoot && _destroyOutlineObjects.Count > 0 )
			return;

		ClearDestroyOutline();
		if ( root == null || !root.IsValid )
			return;

		if ( !GameFxMaterials.TryGetRedOutline( out var mat ) )
			return;

		_destroyOutlineRoot = root;
		var renderers = root.Components.GetAll<ModelRenderer>( FindMode.EverythingInSelfAndDescendants );
		foreach ( var src in renderers )
		{
			if ( src == null || !src.IsValid || src.Model == null || !src.Enabled )
				continue;
			// Skips clones left from an earlier outline so outlines are never themselves outlined.
			if ( src.GameObject.Name == "_destroy_outline" )
				continue;

			// The clone is non-networked so the effect stays local, and its identity local
			// transform overlays it exactly on its source before any scaling.
			var clone = new GameObject( true, "_destroy_outline" )
			{
				NetworkMode = NetworkMode.Never,
				Parent = src.GameObject,
				LocalPosition = Vector3.Zero,
				LocalRotation = Rotation.Identity,
				LocalScale = Vector3.One
			};
			var mr = clone.Components.Create<ModelRenderer>();
			mr.Model = src.Model;
			mr.MaterialOverride = mat;
			_destroyOutlineObjects.Add( clone );
		}
	}

	private void UpdateDestroyOutlineScale( float t01 )
	{
		// Clamps again so callers may pass values outside 0..1; an input of 0 gives scale 1 and an
		// input of 1 gives 1.45.
		var s = 1f + Math.Clamp( t01, 0f, 1f ) * DestroyOutlineMaxExtraScale;
		var v = new Vector3( s, s, s );
		foreach ( var o in _destroyOutlineObjects )
		{
			if ( o != null && o.IsValid )
				o.LocalScale = v;
		}
	}

	/// <summary>
	/// Destroys the clones that are still alive and forgets the root, so the next
	/// EnsureDestroyOutline rebuilds from scratch.
	/// </summary>
	private void ClearDestroyOutline()
	{
		foreach ( var o in _destroyOutlineObjects )
		{
			if ( o != null && o.IsValid )
				o.Destroy();
		}
		_destroyOutlineObjects.Clear();
		_destroyOutlineRoot = null;
	}

	private bool TryPressedBuildToggle()
	{
		return Input.Pressed( BuildToggleAction );
	}

	/// <summary>
	/// Turning the mode off closes the menu and destroy mode, which clears its outline, and
	/// destroys the ghost; turning it on leaves ghost creation to the next preview pass.
	/// </summary>
	private void SetBuildMode( bool on )
	{
		BuildModeActive = on;
		if ( !on )
		{
			SetBuildMenuOpen( false );
			SetDestroyMode( false );
		}

		if ( !on )
			UpdateGhostHidden();
	}

	/// <summary>
	/// The menu and destroy mode exclude each other: opening the menu here turns destroy mode off,
	/// and SetDestroyMode(true) closes the menu.
	/// </summary>
	private void SetBuildMenuOpen( bool open )
	{
		IsBuildMenuOpen = open;
		if ( open )
			SetDestroyMode( false );
	}

	/// <summary>
	/// Per-frame placement pass: trace, then grid and cell, then footprint test, ghost update and
	/// click placement. Any failure before the cell is known hides the ghost.
	/// </summary>
	private void RunBuildPreviewAndPlace()
	{
		var scene = Scene;
		var cam = scene?.GetAllComponents<CameraComponent>()?.FirstOrDefault( c =>
			c != null && c.IsValid && c.Enabled && c.IsMainCamera );
		if ( cam == null )
		{
			UpdateGhostHidden();
			return;
		}

		var mouse = Mouse.Position;
		var ray = cam.ScreenPixelToRay( mouse );
		// WithTag keeps only hits on objects carrying TrainFloorTag, so the cell always comes from
		// a floor surface.
		var tr = Scene.Trace
			.Ray( ray, RaycastMaxDistance )
			.IgnoreGameObjectHierarchy( GameObject )
			.WithTag( TrainFloorTag )
			.Run();

		if ( !tr.Hit || tr.GameObject == null || !tr.GameObject.IsValid )
		{
			UpdateGhostHidden();
			return;
		}

		var grid = tr.GameObject.Components.Get<WagonBuildGrid>(
			FindMode.EverythingInSelfAndAncestors );
		if ( grid == null || !grid.IsValid )
		{
			UpdateGhostHidden();
			return;
		}

		// The grid converts the hit point into integer cell coordinates; a point outside its cells
		// fails and hides the ghost.
		if ( !grid.TryWorldHitToCell( tr.HitPosition, out int cx, out int cy ) )
		{
			UpdateGhostHidden();
			return;
		}

		// Multi-cell kinds ask the grid whether their whole footprint at the current yaw is free;
		// every other kind only needs its one cell unoccupied.
		if ( SelectedBuildable == BuildableType.Sawmill )
			_previewValid = grid.IsSawmillFootprintFree( cx, cy, GhostYawDegrees );
		else if ( SelectedBuildable == BuildableType.WoodenChest )
			_previewValid = grid.IsWoodenChestFootprintFree( cx, cy, GhostYawDegrees );
		else if ( SelectedBuildable == BuildableType.Workbench )
			_previewValid = grid.IsWorkbenchFootprintFree( cx, cy, GhostYawDegrees );
		else if ( SelectedBuildable == BuildableType.Campfire )
			_previewValid = grid.IsCampfireFootprintFree( cx, cy, GhostYawDegrees );
		else if ( SelectedBuildable == BuildableType.MetalFurnace )
			_previewValid = grid.IsMetalFurnaceFootprintFree( cx, cy, GhostYawDegrees );
		else
			_previewValid = !grid.IsOccupied( cx, cy );

		// Updated even while the menu is open, so the preview stays visible behind it.
		EnsureGhostOnGrid( grid, cx, cy );

		// Menu ouvert : pas de clic dans le monde (les boutons du menu prennent le clic).
		if ( IsBuildMenuOpen )
			return;

		// Pressed rather than Down, so one click places once. The yaw and selected type travel
		// with the request, and the type crosses the RPC as an int.
		if ( Input.Pressed( "Attack1" ) && _previewValid )
		{
			var placeType = SelectedBuildable;
			if ( Networking.IsActive && !Networking.IsHost )
				grid.RpcHostTryPlace( cx, cy, GhostYawDegrees, (int)placeType );
			else
				grid.TryStartConstructionOrPlaceHost( cx, cy, GhostYawDegrees, placeType );
		}
	}

	/// <summary>
	/// Places the ghost for the current selection. Each multi-cell kind first tries a stripped
	/// prefab clone and falls back to a box scaled to its footprint, while plain blocks always use
	/// the box.
	/// </summary>
	private void EnsureGhostOnGrid( WagonBuildGrid grid, int cx, int cy )
	{
		// When the kind changes, the old ghost is destroyed so the branch below creates one of the
		// new kind.
		if ( SelectedBuildable != _ghostBuildableKind )
		{
			UpdateGhostHidden();
			_ghostBuildableKind = SelectedBuildable;
		}

		var cs = grid.GridCellSize;
		// Box scale factor: with a 50-unit cell it is 1, and the same value is used for the box
		// height.
		var sx = cs / DevBoxBase;
		var sy = sx;

		if ( SelectedBuildable == BuildableType.Sawmill )
		{
			int nx = grid.SawmillSpanCellsX;
			int ny = grid.SawmillSpanCellsY;
			// Centre of an nx by ny footprint whose minimum corner is cell (cx, cy), in the grid's
			// local space. Example: cell size 50, nx 2 and cx 3 give origin.x + (3 + 1) × 50 =
			// origin.x + 200.
			float lx0 = grid.GridOriginMinLocal.x + ( cx + nx * 0.5f ) * cs;
			float ly0 = grid.GridOriginMinLocal.y + ( cy + ny * 0.5f ) * cs;
			float scaleX = nx * sx;
			float scaleY = ny * sy;

			// Whether the ghost is a prefab or a box is decided only on creation, so a failed
			// clone leaves a box ghost for as long as this kind stays selected.
			if ( _ghost == null )
			{
				if ( TryCreateSawmillPrefabGhost( grid, out var ghost ) )
				{
					_ghost = ghost;
					_ghostIsSawmillPrefab = true;
					_ghostMr = null;
				}
				else
				{
					EnsureCubeGhost();
					_ghostIsSawmillPrefab = false;
				}
			}

			// The sawmill prefab ghost keeps its own scale; only parent, position, yaw and tint
			// are set.
			if ( _ghost != null && _ghost.IsValid && _ghostIsSawmillPrefab )
			{
				_ghost.Parent = grid.GameObject;
				_ghost.LocalPosition = new Vector3(
					lx0,
					ly0,
					grid.GetPlacementCenterLocalZ( SelectedBuildable ) );
				_ghost.LocalRotation = Rotation.FromYaw( GhostYawDegrees );
				ApplySawmillGhostTint( _ghost, _previewValid );
			}
			else if ( _ghost != null && _ghost.IsValid )
			{
				_ghost.Parent = grid.GameObject;
				_ghost.LocalScale = new Vector3( scaleX, scaleY, sx );
				_ghost.LocalPosition = new Vector3(
					lx0,
					ly0,
					grid.GetPlacementCenterLocalZ( SelectedBuildable ) );
				_ghost.LocalRotation = Rotation.FromYaw( GhostYawDegrees );
				if ( _ghostMr != null && _ghostMr.IsValid )
				{
					_ghostMr.Tint = _previewValid
						? new Color( 0.45f, 0.29f, 0.13f, 0.52f )
						: new Color( 0.85f, 0.22f, 0.14f, 0.54f );
				}
			}

			return;
		}

		if ( SelectedBuildable == BuildableType.WoodenChest )
		{
			int nx = grid.WoodenChestSpanCellsX;
			int ny = grid.WoodenChestSpanCellsY;
			float lx0 = grid.GridOriginMinLocal.x + ( cx + nx * 0.5f ) * cs;
			float ly0 = grid.GridOriginMinLocal.y + ( cy + ny * 0.5f ) * cs;
			float scaleX = nx * sx;
			float scaleY = ny * sy;

			if ( _ghost == null )
			{
				if ( TryCreateWoodenChestPrefabGhost( grid, out var ghost ) )
				{
					_ghost = ghost;
					_ghostIsWoodenChestPrefab = true;
					_ghostMr = null;
				}
				else
				{
					EnsureCubeGhost();
					_ghostIsWoodenChestPrefab = false;
				}
			}

			if ( _ghost != null && _ghost.IsValid && _ghostIsWoodenChestPrefab )
			{
				_ghost.Parent = grid.GameObject;
				// Unlike the sawmill, the chest prefab ghost takes its scale from the grid.
				_ghost.LocalScale = grid.GetWoodenChestPrefabLocalScale();
				_ghost.LocalPosition = new Vector3(
					lx0,
					ly0,
					grid.GetPlacementCenterLocalZ( SelectedBuildable ) );
				_ghost.LocalRotation = Rotation.FromYaw( GhostYawDegrees );
				ApplyWoodenChestGhostTint( _ghost, _previewValid );
			}
			else if ( _ghost != null && _ghost.IsValid )
			{
				_ghost.Parent = grid.GameObject;
				_ghost.LocalScale = new Vector3( scaleX, scaleY, sx );
				_ghost.LocalPosition = new Vector3(
					lx0,
					ly0,
					grid.GetPlacementCenterLocalZ( SelectedBuildable ) );
				_ghost.LocalRotation = Rotation.FromYaw( GhostYawDegrees );
				_ghostIsWoodenChestPrefab = false;
				if ( _ghostMr != null && _ghostMr.IsValid )
				{
					_ghostMr.Tint = _previewValid
						? new Color( 0.42f, 0.28f, 0.16f, 0.50f )
						: new Color( 0.85f, 0.22f, 0.14f, 0.54f );
				}
			}

			return;
		}

		if ( SelectedBuildable == BuildableType.Workbench )
		{
			// Uses the grid's clamped span values, with the same centring as the sawmill.
			int nx = grid.WorkbenchSpanCellsXClamped;
			int ny = grid.WorkbenchSpanCellsYClamped;
			float lx0 = grid.GridOriginMinLocal.x + ( cx + nx * 0.5f ) * cs;
			float ly0 = grid.GridOriginMinLocal.y + ( cy + ny * 0.5f ) * cs;
			float scaleX = nx * sx;
			float scaleY = ny * sy;

			if ( _ghost == null )
			{
				if ( TryCreateWorkbenchPrefabGhost( grid, out var ghost ) )
				{
					_ghost = ghost;
					_ghostIsWorkbenchPrefab = true;
					_ghostMr = null;
				}
				else
				{
					EnsureCubeGhost();
					_ghostIsWorkbenchPrefab = false;
				}
			}

			if ( _ghost != null && _ghost.IsValid && _ghostIsWorkbenchPrefab )
			{
				_ghost.Parent = grid.GameObject;
				_ghost.LocalScale = grid.GetWorkbenchPrefabLocalScale();
				_ghost.LocalPosition = new Vector3(
					lx0,
					ly0,
					grid.GetPlacementCenterLocalZ( SelectedBuildable ) );
				_ghost.LocalRotation = Rotation.FromYaw( GhostYawDegrees );
				ApplyWorkbenchGhostTint( _ghost, _previewValid );
			}
			else if ( _ghost != null && _ghost.IsValid )
			{
				_ghost.Parent = grid.GameObject;
				_ghost.LocalScale = new Vector3( scaleX, scaleY, sx );
				_ghost.LocalPosition = new Vector3(
					lx0,
					ly0,
					grid.GetPlacementCenterLocalZ( SelectedBuildable ) );
				_ghost.LocalRotation = Rotation.FromYaw( GhostYawDegrees );
				_ghostIsWorkbenchPrefab = false;
				if ( _ghostMr != null && _ghostMr.IsValid )
				{
					_ghostMr.Tint = _previewValid
						? new Color( 0.32f, 0.40f, 0.55f, 0.50f )
						: new Color( 0.85f, 0.22f, 0.14f, 0.54f );
				}
			}

			return;
		}

		if ( SelectedBuildable == BuildableType.Campfire )
		{
			// A single span serves both axes, so the campfire footprint is square.
			int span = grid.CampfireSpanCellsClamped;
			float lx0 = grid.GridOriginMinLocal.x + ( cx + span * 0.5f ) * cs;
			float ly0 = grid.GridOriginMinLocal.y + ( cy + span * 0.5f ) * cs;
			float scaleX = span * sx;
			float scaleY = span * sy;

			if ( _ghost == null )
			{
				if ( TryCreateCampfirePrefabGhost( grid, out var ghost ) )
				{
					_ghost = ghost;
					_ghostIsCampfirePrefab = true;
					_ghostMr = null;
				}
				else
				{
					EnsureCubeGhost();
					_ghostIsCampfirePrefab = false;
				}
			}

			if ( _ghost != null && _ghost.IsValid && _ghostIsCampfirePrefab )
			{
				_ghost.Parent = grid.GameObject;
				_ghost.LocalScale = grid.GetCampfirePrefabLocalScale();
				_ghost.LocalPosition = new Vector3(
					lx0,
					ly0,
					grid.GetPlacementCenterLocalZ( SelectedBuildable ) );
				_ghost.LocalRotation = Rotation.FromYaw( GhostYawDegrees );
				ApplyCampfireGhostTint( _ghost, _previewValid );
			}
			else if ( _ghost != null && _ghost.IsValid )
			{
				_ghost.Parent = grid.GameObject;
				_ghost.LocalScale = new Vector3( scaleX, scaleY, sx );
				_ghost.LocalPosition = new Vector3(
					lx0,
					ly0,
					grid.GetPlacementCenterLocalZ( SelectedBuildable ) );
				_ghost.LocalRotation = Rotation.FromYaw( GhostYawDegrees );
				_ghostIsCampfirePrefab = false;
				if ( _ghostMr != null && _ghostMr.IsValid )
				{
					_ghostMr.Tint = _previewValid
						? new Color( 0.68f, 0.38f, 0.16f, 0.50f )
						: new Color( 0.85f, 0.22f, 0.14f, 0.54f );
				}
			}

			return;
		}

		if ( SelectedBuildable == BuildableType.MetalFurnace )
		{
			// Mêmes dimensions que la caisse (empreinte, échelle).
			int nx = grid.WoodenChestSpanCellsX;
			int ny = grid.WoodenChestSpanCellsY;
			float lx0 = grid.GridOriginMinLocal.x + ( cx + nx * 0.5f ) * cs;
			float ly0 = grid.GridOriginMinLocal.y + ( cy + ny * 0.5f ) * cs;
			float scaleX = nx * sx;
			float scaleY = ny * sy;

			if ( _ghost == null )
			{
				if ( TryCreateMetalFurnacePrefabGhost( grid, out var ghost ) )
				{
					_ghost = ghost;
					_ghostIsMetalFurnacePrefab = true;
					_ghostMr = null;
				}
				else
				{
					EnsureCubeGhost();
					_ghostIsMetalFurnacePrefab = false;
				}
			}

			if ( _ghost != null && _ghost.IsValid && _ghostIsMetalFurnacePrefab )
			{
				_ghost.Parent = grid.GameObject;
				// The furnace prefab ghost also uses the chest prefab scale.
				_ghost.LocalScale = grid.GetWoodenChestPrefabLocalScale();
				_ghost.LocalPosition = new Vector3(
					lx0,
					ly0,
					grid.GetPlacementCenterLocalZ( SelectedBuildable ) );
				_ghost.LocalRotation = Rotation.FromYaw( GhostYawDegrees );
				ApplyMetalFurnaceGhostTint( _ghost, _previewValid );
			}
			else if ( _ghost != null && _ghost.IsValid )
			{
				_ghost.Parent = grid.GameObject;
				_ghost.LocalScale = new Vector3( scaleX, scaleY, sx );
				_ghost.LocalPosition = new Vector3(
					lx0,
					ly0,
					grid.GetPlacementCenterLocalZ( SelectedBuildable ) );
				_ghost.LocalRotation = Rotation.FromYaw( GhostYawDegrees );
				_ghostIsMetalFurnacePrefab = false;
				if ( _ghostMr != null && _ghostMr.IsValid )
				{
					_ghostMr.Tint = _previewValid
						? new Color( 0.42f, 0.40f, 0.38f, 0.50f )
						: new Color( 0.85f, 0.22f, 0.14f, 0.54f );
				}
			}

			return;
		}

		// Box ghost for single-cell blocks, centred in cell (cx, cy); cell size 50 and cx 2 give
		// origin.x + 125.
		if ( _ghost == null )
			EnsureCubeGhost();

		float lx = grid.GridOriginMinLocal.x + ( cx + 0.5f ) * cs;
		float ly = grid.GridOriginMinLocal.y + ( cy + 0.5f ) * cs;
		float scaleX2 = sx;
		float scaleY2 = sy;

		_ghost.Parent = grid.GameObject;
		_ghost.LocalScale = new Vector3( scaleX2, scaleY2, sx );
		_ghost.LocalPosition = new Vector3(
			lx,
			ly,
			grid.GetPlacementCenterLocalZ( SelectedBuildable ) );
		_ghost.LocalRotation = Rotation.FromYaw( GhostYawDegrees );

		if ( _ghostMr != null && _ghostMr.IsValid )
		{
			_ghostMr.Tint = _previewValid
				? new Color( 0.2f, 0.95f, 0.35f, 0.45f )
				: new Color( 0.95f, 0.2f, 0.2f, 0.5f );
		}
	}

	/// <summary>
	/// Creates a new box ghost and resets every prefab flag. _ghost is overwritten without
	/// destroying any previous object, and every caller reaches this only when _ghost is null.
	/// </summary>
	private void EnsureCubeGhost()
	{
		_ghost = new GameObject( true, "WagonBuildGhost" );
		_ghost.NetworkMode = NetworkMode.Never;
		_ghostMr = _ghost.Components.Create<ModelRenderer>();
		_ghostMr.Model = Model.Load( DevBoxModel );
		_ghostIsSawmillPrefab = false;
		_ghostIsWoodenChestPrefab = false;
		_ghostIsWorkbenchPrefab = false;
		_ghostIsCampfirePrefab = false;
		_ghostIsMetalFurnacePrefab = false;
	}

	/// <summary>
	/// Clones the chest prefab through the grid and strips its gameplay; returning false leaves go
	/// null, so the caller falls back to the box.
	/// </summary>
	private bool TryCreateWoodenChestPrefabGhost( WagonBuildGrid grid, out GameObject go )
	{
		go = null;
		if ( !grid.TryCloneWoodenChestPrefabForPreview( out var clone ) )
			return false;

		clone.Name = "WagonBuildGhost_Chest";
		clone.NetworkMode = NetworkMode.Never;
		StripWoodenChestGhostGameplay( clone );
		go = clone;
		return true;
	}

	/// <summary>
	/// Components are collected first and destroyed after the loop so the enumeration is not
	/// changed while it runs. Chest logic, loot, physics and collision are removed so the preview
	/// does not behave like a real chest.
	/// </summary>
	private static void StripWoodenChestGhostGameplay( GameObject root )
	{
		var toDestroy = new List<Component>();
		foreach ( var c in root.Components.GetAll< Component >(
			FindMode.EverythingInSelfAndDescendants ) )
		{
			if ( c is WagonChestBuildable ||
				c is ChestLootTable ||
				c is Rigidbody ||
				c is Sandbox.Collider )
			{
				toDestroy.Add( c );
			}
		}

		foreach ( var c in toDestroy )
			c?.Destroy();
	}

	/// <summary>
	/// Applies one tint to every renderer of the clone, including its children.
	/// </summary>
	private static void ApplyWoodenChestGhostTint( GameObject root, bool validPlacement )
	{
		var tint = validPlacement
			? new Color( 0.42f, 0.28f, 0.16f, 0.50f )
			: new Color( 0.85f, 0.22f, 0.14f, 0.54f );
		foreach ( var mr in root.Components.GetAll< ModelRenderer >(
			FindMode.EverythingInSelfAndDescendants ) )
		{
			if ( mr != null && mr.IsValid )
				mr.Tint = tint;
		}
	}

	private bool TryCreateWorkbenchPrefabGhost( WagonBuildGrid grid, out GameObject go )
	{
		go = null;
		if ( !grid.TryCloneWorkbenchPrefabForPreview( out var clone ) )
			return false;

		clone.Name = "WagonBuildGhost_Workbench";
		clone.NetworkMode = NetworkMode.Never;
		StripWorkbenchGhostGameplay( clone );
		go = clone;
		return true;
	}

	/// <summary>
	/// Besides the buildable, physics and collision, this also removes the craft interaction and
	/// the deposit volume.
	/// </summary>
	private static void StripWorkbenchGhostGameplay( GameObject root )
	{
		var toDestroy = new List< Component >();
		foreach ( var c in root.Components.GetAll< Component >(
			         FindMode.EverythingInSelfAndDescendants ) )
		{
			if ( c is WorkbenchBuildable ||
			     c is WorkbenchCraftInteractable ||
			     c is WorkbenchDepositVolume ||
			     c is Rigidbody ||
			     c is Sandbox.Collider )
			{
				toDestroy.Add( c );
			}
		}

		foreach ( var c in toDestroy )
			c?.Destroy();
	}

	private static void ApplyWorkbenchGhostTint( GameObject root, bool validPlacement )
	{
		var tint = validPlacement
			? new Color( 0.32f, 0.40f, 0.55f, 0.50f )
			: new Color( 0.85f, 0.22f, 0.14f, 0.54f );
		foreach ( var mr in root.Components.GetAll< ModelRenderer >(
			         FindMode.EverythingInSelfAndDescendants ) )
		{
			if ( mr != null && mr.IsValid )
				mr.Tint = tint;
		}
	}

	private bool TryCreateCampfirePrefabGhost( WagonBuildGrid grid, out GameObject go )
	{
		go = null;
		if ( !grid.TryCloneCampfirePrefabForPreview( out var clone ) )
			return false;

		clone.Name = "WagonBuildGhost_Campfire";
		clone.NetworkMode = NetworkMode.Never;
		StripCampfireGhostGameplay( clone );
		go = clone;
		return true;
	}

	/// <summary>
	/// Also removes the world-space status display and any WorldPanel, so the preview shows no
	/// status UI.
	/// </summary>
	private static void StripCampfireGhostGameplay( GameObject root )
	{
		var toDestroy = new List<Component>();
		foreach ( var c in root.Components.GetAll<Component>(
			         FindMode.EverythingInSelfAndDescendants ) )
		{
			if ( c is CampfireBuildable ||
			     c is CampfireDepositVolume ||
			     c is CampfireStatusWorldDisplay ||
			     c is WorldPanel ||
			     c is Rigidbody ||
			     c is Sandbox.Collider )
			{
				toDestroy.Add( c );
			}
		}

		foreach ( var c in toDestroy )
			c?.Destroy();
	}

	private static void ApplyCampfireGhostTint( GameObject root, bool validPlacement )
	{
		var tint = validPlacement
			? new Color( 0.68f, 0.38f, 0.16f, 0.50f )
			: new Color( 0.85f, 0.22f, 0.14f, 0.54f );
		foreach ( var mr in root.Components.GetAll<ModelRenderer>(
			         FindMode.EverythingInSelfAndDescendants ) )
		{
			if ( mr != null && mr.IsValid )
				mr.Tint = tint;
		}
	}

	private bool TryCreateMetalFurnacePrefabGhost( WagonBuildGrid grid, out GameObject go )
	{
		go = null;
		if ( !grid.TryCloneMetalFurnacePrefabForPreview( out var clone ) )
			return false;

		clone.Name = "WagonBuildGhost_MetalFurnace";
		clone.NetworkMode = NetworkMode.Never;
		StripMetalFurnaceGhostGameplay( clone );
		go = clone;
		return true;
	}

	/// <summary>
	/// Same stripping as the campfire, with the furnace's own buildable, deposit and status
	/// components.
	/// </summary>
	private static void StripMetalFurnaceGhostGameplay( GameObject root )
	{
		var toDestroy = new List<Component>();
		foreach ( var c in root.Components.GetAll<Component>(
			         FindMode.EverythingInSelfAndDescendants ) )
		{
			if ( c is MetalFurnaceBuildable ||
			     c is MetalFurnaceDepositVolume ||
			     c is MetalFurnaceStatusWorldDisplay ||
			     c is WorldPanel ||
			     c is Rigidbody ||
			     c is Sandbox.Collider )
			{
				toDestroy.Add( c );
			}
		}

		foreach ( var c in toDestroy )
			c?.Destroy();
	}

	private static void ApplyMetalFurnaceGhostTint( GameObject root, bool validPlacement )
	{
		var tint = validPlacement
			? new Color( 0.42f, 0.40f, 0.38f, 0.50f )
			: new Color( 0.85f, 0.22f, 0.14f, 0.54f );
		foreach ( var mr in root.Components.GetAll<ModelRenderer>(
			         FindMode.EverythingInSelfAndDescendants ) )
		{
			if ( mr != null && mr.IsValid )
				mr.Tint = tint;
		}
	}

	/// <summary>
	/// Unlike the other kinds, the sawmill prefab is loaded here by the grid's path and cloned
	/// directly. An empty path, a missing resource or a failed clone returns false.
	/// </summary>
	private bool TryCreateSawmillPrefabGhost( WagonBuildGrid grid, out GameObject go )
	{
		go = null;
		var path = grid.SawmillPrefabPath?.Trim();
		if ( string.IsNullOrEmpty( path ) )
			return false;

		if ( !ResourceLibrary.TryGet< PrefabFile >( path, out var prefab ) || prefab == null )
			return false;

		var scene = SceneUtility.GetPrefabScene( prefab );
		go = scene?.Clone();
		if ( go == null || !go.IsValid )
			return false;

		go.Name = "WagonBuildGhost_Sawmill";
		go.NetworkMode = NetworkMode.Never;
		StripSawmillGhostGameplay( go );
		return true;
	}

	/// <summary>
	/// The sawmill strip list is shorter: only its buildable, physics and collision are removed.
	/// </summary>
	private static void StripSawmillGhostGameplay( GameObject root )
	{
		var toDestroy = new List< Component >();
		foreach ( var c in root.Components.GetAll< Component >(
			FindMode.EverythingInSelfAndDescendants ) )
		{
			if ( c is SawmillBuildable || c is Rigidbody || c is Sandbox.Collider )
				toDestroy.Add( c );
		}

		foreach ( var c in toDestroy )
			c?.Destroy();
	}

	private static void ApplySawmillGhostTint( GameObject root, bool validPlacement )
	{
		var tint = validPlacement
			? new Color( 0.45f, 0.29f, 0.13f, 0.52f )
			: new Color( 0.85f, 0.22f, 0.14f, 0.54f );
		foreach ( var mr in root.Components.GetAll< ModelRenderer >(
			FindMode.EverythingInSelfAndDescendants ) )
		{
			if ( mr != null && mr.IsValid )
				mr.Tint = tint;
		}
	}

	/// <summary>
	/// Destroys the ghost if there is one and resets all ghost state except _ghostBuildableKind; it
	/// can run every frame with no ghost present.
	/// </summary>
	private void UpdateGhostHidden()
	{
		if ( _ghost != null && _ghost.IsValid )
			_ghost.Destroy();
		_ghost = null;
		_ghostMr = null;
		_ghostIsSawmillPrefab = false;
		_ghostIsWoodenChestPrefab = false;
		_ghostIsWorkbenchPrefab = false;
		_ghostIsCampfirePrefab = false;
		_ghostIsMetalFurnacePrefab = false;
	}

	/// <summary>
	/// Removes the local ghost and the outline clones along with the component.
	/// </summary>
	protected override void OnDestroy()
	{
		UpdateGhostHidden();
		ClearDestroyOutline();
	}
}
