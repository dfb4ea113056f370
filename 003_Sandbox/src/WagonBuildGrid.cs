/*
 * Keeps a rectangular cell grid on a wagon's local X/Y plane and lets the host place, reserve and
 * remove buildings on it. Cell indices map to local coordinates through GridOriginMinLocal and
 * GridCellSize, and local points map to the world through the wagon's transform. _blocks records
 * which GameObject owns each cell. Footprint checks fill _footprintCellScratch, so a placement
 * method must read it right after its own check, before another check clears it. Client RPCs
 * resolve the calling player and check the footprint and reach before calling the host methods,
 * which spawn either the final object or a construction site that is finalized later.
 */
using System;
using System.Collections.Generic;
using Sandbox;

// Doc concepteur : DOCUMENTATION_CONCEPTEUR.md §13.

[Title( "Wagon Build Grid" )]
[Description( "Grille de placement sur un wagon (espace local X/Y). Les blocs sont des enfants du root du wagon." )]
public sealed class WagonBuildGrid : Component
{
	/// <summary>
	/// Dev box model used by every fallback object built when a prefab cannot be cloned.
	/// </summary>
	private const string DevBoxModel = "models/dev/box.vmdl";
	/// <summary>
	/// Edge length of that box model in its own units; every scale here is a target size divided by
	/// this, e.g. 3.125 / 50 = 0.0625 for a one-cell cube.
	/// </summary>
	private const float DevBoxBase = 50f;

	// --- Prefabs ---

	[Property, DefaultValue( "prefabs/buildables/sawmill.prefab" )]
	public string SawmillPrefabPath { get; set; } = "prefabs/buildables/sawmill.prefab";

	/// <summary>
	/// Cube prefab; if it cannot be cloned, TryPlaceBlockHost builds a dev-box cube instead, so
	/// cube placement does not depend on it.
	/// </summary>
	[Property, DefaultValue( "prefabs/buildables/wagon_block_cube.prefab" )]
	public string CubePrefabPath { get; set; } = "prefabs/buildables/wagon_block_cube.prefab";

	/// <summary>
	/// Tried first for chests, then the built-in default path; a value without the prefabs/ prefix
	/// is also tried with that prefix added.
	/// </summary>
	[Property, DefaultValue( "prefabs/buildables/wagon_chest_wood.prefab" )]
	public string WoodenChestPrefabPath { get; set; } = "prefabs/buildables/wagon_chest_wood.prefab";

	/// <summary>
	/// Same lookup order as the chest path, with the workbench default as fallback.
	/// </summary>
	[Property, DefaultValue( "prefabs/buildables/workbench.prefab" )]
	public string WorkbenchPrefabPath { get; set; } = "prefabs/buildables/workbench.prefab";

	/// <summary>
	/// Same lookup order as the chest path, with the campfire default as fallback.
	/// </summary>
	[Property, DefaultValue( "prefabs/buildables/campfire.prefab" )]
	public string CampfirePrefabPath { get; set; } = "prefabs/buildables/campfire.prefab";

	/// <summary>
	/// Same lookup order as the chest path; the furnace itself is placed with the chest footprint,
	/// center and scale.
	/// </summary>
	[Property, DefaultValue( "prefabs/buildables/metal_furnace.prefab" )]
	public string MetalFurnacePrefabPath { get; set; } = "prefabs/buildables/metal_furnace.prefab";

	// --- Geometry ---

	[Property, DefaultValue( 3.125f )]
	public float GridCellSize { get; set; } = 3.125f;

	/// <summary>
	/// With the defaults, 56 cells × 3.125 = 175 units, so cells cover local X from -87.5 to 87.5.
	/// </summary>
	[Property, DefaultValue( 56 )]
	public int GridWidth { get; set; } = 56;

	/// <summary>
	/// 32 cells × 3.125 = 100 units, covering local Y from -50 to 50 with the default origin.
	/// </summary>
	[Property, DefaultValue( 32 )]
	public int GridDepth { get; set; } = 32;

	/// <summary>
	/// Taille monde de la scierie sur le plan X/Y du wagon (largeur × profondeur). Le nombre de cases occupées est dérivé de
	/// <see cref="WagonBuildGrid.GridCellSize"/> (plafond).
	/// </summary>
	[Property]
	public Vector2 SawmillFootprintLocal { get; set; } = new Vector2( 50f, 25f );

	/// <summary>Nombre de cases (côté) pour le coffre en bois (empreinte carrée).</summary>
	[Property, DefaultValue( 7 )]
	public int WoodenChestSpanCells { get; set; } = 7;

	/// <summary>Nombre de cases X pour l'établi (empreinte rectangulaire).</summary>
	[Property, DefaultValue( 8 )]
	public int WorkbenchSpanCellsX { get; set; } = 8;

	/// <summary>Nombre de cases Y pour l'établi.</summary>
	[Property, DefaultValue( 11 )]
	public int WorkbenchSpanCellsY { get; set; } = 11;

	/// <summary>Nombre de cases (côté) pour le feu de camp (empreinte carrée 5×5 par défaut).</summary>
	[Property, DefaultValue( 5 )]
	public int CampfireSpanCells { get; set; } = 5;

	/// <summary>Coin min (cellule 0,0) en espace local, axes X/Y du wagon.</summary>
	[Property]
	public Vector2 GridOriginMinLocal { get; set; } = new Vector2( -87.5f, -50f );

	/// <summary>
	/// Hauteur locale Z du plan de pose (dessus du collider du pont), axe Z = haut.
	/// Ex. wagon plat : sol physique ~11 avec <code>BoxCollider</code> centre 8, épaisseur 6.
	/// </summary>
	[Property, DefaultValue( 11f )]
	public float BuildFloorTopLocalZ { get; set; } = 11f;

	/// <summary>
	/// Distance du pivot de la scierie (centre) au sol posé, dans l'espace local wagon
	/// (préfab racine scale 1×0.5×0.25, collider 50³ → demi-hauteur ≈ 6,25).
	/// </summary>
	[Property, DefaultValue( 6.25f )]
	public float SawmillPlacementHalfHeightLocalZ { get; set; } = 6.25f;

	/// <summary>
	/// Z du pivot en local wagon : scierie via demi-hauteur ; coffre = plan une case + 50 % de la hauteur visuelle (cube scalé) ;
	/// cube = centre d'une case.
	/// </summary>
	public float GetPlacementCenterLocalZ( BuildableType bt )
	{
		// Each pivot sits above the floor plane by half the object's visual height, and
		// non-sawmill kinds add half a cell on top. With defaults: sawmill 11 + 6.25 = 17.25;
		// chest and furnace 11 + 1.5625 + 21.875 / 2 = 23.5; workbench uses its smaller side, 11 +
		// 1.5625 + 25 / 2 = 25.0625; campfire 11 + 1.5625 + 7.8125 = 20.375; Cube and any other
		// kind 12.5625.
		return bt switch
		{
			BuildableType.Sawmill => BuildFloorTopLocalZ + SawmillPlacementHalfHeightLocalZ,
			BuildableType.WoodenChest => BuildFloorTopLocalZ + GridCellSize * 0.5f + WoodenChestFootprintLocal.x * 0.5f,
			BuildableType.Workbench => BuildFloorTopLocalZ + GridCellSize * 0.5f + MathF.Min( WorkbenchFootprintLocal.x, WorkbenchFootprintLocal.y ) * 0.5f,
			BuildableType.Campfire => BuildFloorTopLocalZ + GridCellSize * 0.5f + CampfireFootprintLocal.x * 0.5f,
			BuildableType.MetalFurnace => BuildFloorTopLocalZ + GridCellSize * 0.5f + WoodenChestFootprintLocal.x * 0.5f,
			_ => BuildFloorTopLocalZ + GridCellSize * 0.5f
		};
	}

	// --- Runtime ---

	private readonly Dictionary<(int Cx, int Cy), GameObject> _blocks = new();
	/// <summary>
	/// Cells collected by the latest footprint check. Each collect call clears it first, so the
	/// place and site methods read it into _blocks right after their own check.
	/// </summary>
	private readonly List<(int Cx, int Cy)> _footprintCellScratch = new();

	/// <summary>Le host peut-il poser un building à ~distance du joueur qui a envoyé le RPC ?</summary>
	[Property, Range( 120f, 900f ), DefaultValue( 420f )]
	public float HostPlaceMaxDistance { get; set; } = 420f;

	/// <summary>
	/// A cell is occupied whenever _blocks holds a key for it, whether the owner is a cube, a
	/// finished building or a construction site. A multi-cell object is stored once per cell it
	/// covers. Out-of-range cells are never keys, so they read as free here; IsCellValidAndFree
	/// also checks bounds.
	/// </summary>
	public bool IsOccupied( int cx, int cy )
	{
		return _blocks.ContainsKey( (cx, cy) );
	}

	/// <summary>Libère toutes les cases réservées par un GO (chantier ou bloc).</summary>
	public void ReleaseCellsOwnedBy( GameObject owner )
	{
		// Returns early for a null or invalid owner. For that reason the host methods here release
		// cells before destroying their owner, not after.
		if ( owner == null || !owner.IsValid )
			return;
		// Keys are gathered first and removed in a second loop, because removing from a Dictionary
		// while enumerating it throws.
		var keys = new List<(int Cx, int Cy)>();
		foreach ( var kv in _blocks )
		{
			// Reference comparison, so every cell of a multi-cell footprint that points at this
			// object is found.
			if ( ReferenceEquals( kv.Value, owner ) )
				keys.Add( kv.Key );
		}

		foreach ( var k in keys )
			_blocks.Remove( k );
	}

	private bool ValidateCell( int cx, int cy )
	{
		// Bounds only: 0 ≤ cx < GridWidth and 0 ≤ cy < GridDepth; negative indices from points
		// below the origin fail here.
		return cx >= 0 && cx < GridWidth && cy >= 0 && cy < GridDepth;
	}

	/// <summary>Cellule dans la grille ET non occupée.</summary>
	public bool IsCellValidAndFree( int cx, int cy )
	{
		return ValidateCell( cx, cy ) && !IsOccupied( cx, cy );
	}

	/// <summary>Nombre de cases en X pour la scierie (dérivé de l'empreinte et de <see cref="WagonBuildGrid.GridCellSize"/>).</summary>
	public int SawmillSpanCellsX => Math.Max( 1, (int)MathF.Ceiling( SawmillFootprintLocal.x / GridCellSize ) );

	/// <summary>Nombre de cases en Y pour la scierie.</summary>
	public int SawmillSpanCellsY => Math.Max( 1, (int)MathF.Ceiling( SawmillFootprintLocal.y / GridCellSize ) );

	/// <summary>Taille monde du coffre (carré) sur le plan X/Y du wagon.</summary>
	public Vector2 WoodenChestFootprintLocal => new Vector2( WoodenChestSpanCells * GridCellSize, WoodenChestSpanCells * GridCellSize );

	/// <summary>Taille monde du feu de camp (carré) sur le plan X/Y du wagon.</summary>
	public Vector2 CampfireFootprintLocal => new Vector2( CampfireSpanCellsClamped * GridCellSize, CampfireSpanCellsClamped * GridCellSize );

	/// <summary>
	/// Clamped to at least one cell; CampfireFootprintLocal uses this value, so a zero or negative
	/// setting still gives a 3.125-unit square.
	/// </summary>
	public int CampfireSpanCellsClamped => Math.Max( 1, CampfireSpanCells );

	/// <summary>Empreinte monde de l'établi (rectangle) sur le plan X/Y du wagon.</summary>
	public Vector2 WorkbenchFootprintLocal => new Vector2(
		WorkbenchSpanCellsX * GridCellSize,
		WorkbenchSpanCellsY * GridCellSize );

	/// <summary>
	/// Le prefab établi utilise le cube dev 50³ : facteur pour matcher l'empreinte grille (sans écraser la logique Z).
	/// </summary>
	public Vector3 GetWorkbenchPrefabLocalScale()
	{
		// With defaults the footprint is 25 × 34.375, giving scale 0.5 × 0.6875. Z takes the
		// smaller factor, 0.5, which matches the half-height GetPlacementCenterLocalZ uses for the
		// workbench.
		var fp = WorkbenchFootprintLocal;
		float sx = fp.x / DevBoxBase;
		float sy = fp.y / DevBoxBase;
		float sz = MathF.Min( sx, sy );
		return new Vector3( sx, sy, sz );
	}

	/// <summary>
	/// Span clamped to at least one cell; WorkbenchFootprintLocal and the scale above read the raw
	/// span properties.
	/// </summary>
	public int WorkbenchSpanCellsXClamped => Math.Max( 1, WorkbenchSpanCellsX );

	public int WorkbenchSpanCellsYClamped => Math.Max( 1, WorkbenchSpanCellsY );

	/// <summary>
	/// Le prefab coffre utilise le cube dev 50³ : facteur uniforme pour matcher l'empreinte grille (sans écraser Z).
	/// </summary>
	public Vector3 GetWoodenChestPrefabLocalScale()
	{
		// Uniform factor from the square footprint: 7 × 3.125 = 21.875, so s = 0.4375. The box is
		// then 21.875 high, and GetPlacementCenterLocalZ adds half of that for chests and
		// furnaces.
		float s = WoodenChestFootprintLocal.x / DevBoxBase;
		return new Vector3( s, s, s );
	}

	/// <summary>
	/// Chest span on each axis, clamped to at least one cell.
	/// </summary>
	public int WoodenChestSpanCellsX => Math.Max( 1, WoodenChestSpanCells );

	public int WoodenChestSpanCellsY => Math.Max( 1, WoodenChestSpanCells );

	/// <summary>Centre d'une empreinte rectangulaire (plan X/Y wagon), ancrée en (anchorCx, anchorCy).</summary>
	public Vector2 GetFootprintPlacementCenterLocal( int anchorCx, int anchorCy, Vector2 footprintLocal )
	{
		// Spans are recomputed from the footprint with a ceiling, so a size that is not a whole
		// number of cells still takes full cells. The anchor is the lowest-index corner cell, and
		// the center lies half a span beyond it on each axis.
		int spanX = Math.Max( 1, (int)MathF.Ceiling( footprintLocal.x / GridCellSize ) );
		int spanY = Math.Max( 1, (int)MathF.Ceiling( footprintLocal.y / GridCellSize ) );
		// Example, sawmill at anchor (0,0) with defaults: spans 16 × 8, so x = -87.5 + 8 × 3.125 =
		// -62.5 and y = -50 + 4 × 3.125 = -37.5.
		float x = GridOriginMinLocal.x + (anchorCx + spanX * 0.5f) * GridCellSize;
		float y = GridOriginMinLocal.y + (anchorCy + spanY * 0.5f) * GridCellSize;
		return new Vector2( x, y );
	}

	/// <summary>Centre de l'empreinte scierie (plan X/Y wagon local), aligné sur le bloc d'ancrage des cases.</summary>
	public Vector2 GetSawmillPlacementCenterLocal( int anchorCx, int anchorCy )
	{
		// Sawmill, chest, workbench and campfire centers differ only in the footprint passed in.
		return GetFootprintPlacementCenterLocal( anchorCx, anchorCy, SawmillFootprintLocal );
	}

	public Vector2 GetWoodenChestPlacementCenterLocal( int anchorCx, int anchorCy )
	{
		return GetFootprintPlacementCenterLocal( anchorCx, anchorCy, WoodenChestFootprintLocal );
	}

	public Vector2 GetWorkbenchPlacementCenterLocal( int anchorCx, int anchorCy )
	{
		return GetFootprintPlacementCenterLocal( anchorCx, anchorCy, WorkbenchFootprintLocal );
	}

	public Vector2 GetCampfirePlacementCenterLocal( int anchorCx, int anchorCy )
	{
		return GetFootprintPlacementCenterLocal( anchorCx, anchorCy, CampfireFootprintLocal );
	}

	/// <summary>
	/// Adds the kind's pivot height to the local center and converts it with the wagon's world
	/// transform, so the point follows the wagon as it moves or turns. RpcHostTryPlace uses it for
	/// the reach test.
	/// </summary>
	public Vector3 GetSawmillPlacementCenterWorld( int anchorCx, int anchorCy )
	{
		var c = GetSawmillPlacementCenterLocal( anchorCx, anchorCy );
		float z = GetPlacementCenterLocalZ( BuildableType.Sawmill );
		var w = GameObject.WorldTransform;
		var local = new Vector3( c.x, c.y, z );
		return w.PointToWorld( ref local );
	}

	public Vector3 GetWoodenChestPlacementCenterWorld( int anchorCx, int anchorCy )
	{
		var c = GetWoodenChestPlacementCenterLocal( anchorCx, anchorCy );
		float z = GetPlacementCenterLocalZ( BuildableType.WoodenChest );
		var w = GameObject.WorldTransform;
		var local = new Vector3( c.x, c.y, z );
		return w.PointToWorld( ref local );
	}

	public Vector3 GetWorkbenchPlacementCenterWorld( int anchorCx, int anchorCy )
	{
		var c = GetWorkbenchPlacementCenterLocal( anchorCx, anchorCy );
		float z = GetPlacementCenterLocalZ( BuildableType.Workbench );
		var w = GameObject.WorldTransform;
		var local = new Vector3( c.x, c.y, z );
		return w.PointToWorld( ref local );
	}

	public Vector3 GetCampfirePlacementCenterWorld( int anchorCx, int anchorCy )
	{
		var c = GetCampfirePlacementCenterLocal( anchorCx, anchorCy );
		float z = GetPlacementCenterLocalZ( BuildableType.Campfire );
		var w = GameObject.WorldTransform;
		var local = new Vector3( c.x, c.y, z );
		return w.PointToWorld( ref local );
	}

	public Vector3 GetMetalFurnacePlacementCenterWorld( int anchorCx, int anchorCy )
	{
		// The furnace reuses the chest center, so at the same anchor both share one placement
		// point.
		var c = GetWoodenChestPlacementCenterLocal( anchorCx, anchorCy );
		float z = GetPlacementCenterLocalZ( BuildableType.MetalFurnace );
		var w = GameObject.WorldTransform;
		var local = new Vector3( c.x, c.y, z );
		return w.PointToWorld( ref local );
	}

	/// <summary>
	/// Cases dont la surface intersecte le rectangle d'empreinte (50×25 par défaut) après <paramref name="yawDegrees"/>.
	/// Sans ça, un rectangle axis-aligned en indices ignore la rotation : hitbox ≠ grille.
	/// </summary>
	public bool IsSawmillFootprintFree( int anchorCx, int anchorCy, float yawDegrees )
	{
		// Returns false as soon as one covered cell is out of range or taken. It also overwrites
		// _footprintCellScratch with the cells found up to that point.
		return TryCollectRotatedFootprintOccupiedCells( anchorCx, anchorCy, yawDegrees, SawmillFootprintLocal, requireAllFree: true,
			_footprintCellScratch );
	}

	public bool IsWoodenChestFootprintFree( int anchorCx, int anchorCy, float yawDegrees )
	{
		return TryCollectRotatedFootprintOccupiedCells( anchorCx, anchorCy, yawDegrees, WoodenChestFootprintLocal, requireAllFree: true,
			_footprintCellScratch );
	}

	public bool IsWorkbenchFootprintFree( int anchorCx, int anchorCy, float yawDegrees )
	{
		return TryCollectRotatedFootprintOccupiedCells( anchorCx, anchorCy, yawDegrees, WorkbenchFootprintLocal, requireAllFree: true,
			_footprintCellScratch );
	}

	public bool IsCampfireFootprintFree( int anchorCx, int anchorCy, float yawDegrees )
	{
		return TryCollectRotatedFootprintOccupiedCells( anchorCx, anchorCy, yawDegrees, CampfireFootprintLocal, requireAllFree: true,
			_footprintCellScratch );
	}

	public bool IsMetalFurnaceFootprintFree( int anchorCx, int anchorCy, float yawDegrees )
	{
		// Checks the chest footprint, the same one TryPlaceMetalFurnaceHost reserves.
		return TryCollectRotatedFootprintOccupiedCells( anchorCx, anchorCy, yawDegrees, WoodenChestFootprintLocal, requireAllFree: true,
			_footprintCellScratch );
	}

	private bool TryCollectSawmillOccupiedCells( int anchorCx, int anchorCy, float yawDegrees, bool requireAllFree, List<(int Cx, int Cy)> outCells )
	{
		// Passes the sawmill footprint and the caller's freedom rule to the generic collector.
		return TryCollectRotatedFootprintOccupiedCells( anchorCx, anchorCy, yawDegrees, SawmillFootprintLocal, requireAllFree, outCells );
	}

	private bool TryCollectRotatedFootprintOccupiedCells( int anchorCx, int anchorCy, float yawDegrees,
		Vector2 footprintLocal, bool requireAllFree, List<(int Cx, int Cy)> outCells )
	{
		// Cleared first, so after a false return the list holds only the cells accepted before the
		// failure.
		outCells.Clear();
		// The rotated rectangle's bounding box in local wagon units limits the cells to test; no
		// cell outside it can intersect the footprint.
		var center = GetFootprintPlacementCenterLocal( anchorCx, anchorCy, footprintLocal );
		float halfW = footprintLocal.x * 0.5f;
		float halfD = footprintLocal.y * 0.5f;
		FootprintAxisBoundsInWagonPlane( center, halfW, halfD, yawDegrees, out float minPx, out float maxPx, out float minPy,
			out float maxPy );

		float ox = GridOriginMinLocal.x;
		float oy = GridOriginMinLocal.y;
		float cs = GridCellSize;
		// Flooring turns the box into cell indices, which may fall outside the grid; such cells
		// are rejected below only if they really intersect the footprint.
		int cx0 = (int)MathF.Floor( (minPx - ox) / cs );
		int cx1 = (int)MathF.Floor( (maxPx - ox) / cs );
		int cy0 = (int)MathF.Floor( (minPy - oy) / cs );
		int cy1 = (int)MathF.Floor( (maxPy - oy) / cs );

		// Example, sawmill at (0,0) with yaw 0: the box spans x -87.5..-37.5, giving cx 0..16.
		// Cell 16 only touches the edge at x = -37.5 and fails the eps-shrunk test, so 16 × 8 =
		// 128 cells are collected. At yaw 90 the same center spans y -62.5..-12.5, cells with cy =
		// -1 intersect it, and the check fails.
		for ( int icx = cx0; icx <= cx1; icx++ )
		{
			for ( int icy = cy0; icy <= cy1; icy++ )
			{
				if ( !CellIntersectsRotatedFootprint( icx, icy, center, yawDegrees, halfW, halfD ) )
					continue;
				// With requireAllFree a cell must be in range and unused; otherwise only bounds
				// are checked, so occupied cells are still listed.
				if ( requireAllFree )
				{
					if ( !IsCellValidAndFree( icx, icy ) )
						return false;
				}
				else if ( !ValidateCell( icx, icy ) )
				{
					return false;
				}

				outCells.Add( (icx, icy) );
			}
		}

		// False when no cell intersects, so a footprint that covers no cell center or corner never
		// counts as free.
		return outCells.Count > 0;
	}

	private static void FootprintAxisBoundsInWagonPlane( Vector2 center, float halfW, float halfD, float yawDegrees,
		out float minPx, out float maxPx, out float minPy, out float maxPy )
	{
		// Rotates the four corners by +yaw around the center and keeps the per-axis min and max.
		float rad = yawDegrees * MathF.PI / 180f;
		float cs = MathF.Cos( rad );
		float sn = MathF.Sin( rad );

		float minPxVal = float.PositiveInfinity;
		float minPyVal = float.PositiveInfinity;
		float maxPxVal = float.NegativeInfinity;
		float maxPyVal = float.NegativeInfinity;

		// Local function that folds one rotated corner into the captured min/max values.
		void Expand( float fx, float fy )
		{
			float px = fx * cs - fy * sn + center.x;
			float py = fx * sn + fy * cs + center.y;
			minPxVal = MathF.Min( minPxVal, px );
			maxPxVal = MathF.Max( maxPxVal, px );
			minPyVal = MathF.Min( minPyVal, py );
			maxPyVal = MathF.Max( maxPyVal, py );
		}

		Expand( -halfW, -halfD );
		Expand( halfW, -halfD );
		Expand( halfW, halfD );
		Expand( -halfW, halfD );

		minPx = minPxVal;
		maxPx = maxPxVal;
		minPy = minPyVal;
		maxPy = maxPyVal;
	}

	/// <summary>
	/// Test OBB empreinte : coin cellule ou centre dans le rectangle demi-tailles <paramref name="halfW"/> / <paramref name="halfD"/> après yaw.
	/// </summary>
	private bool CellIntersectsRotatedFootprint( int icx, int icy, Vector2 centerLocal, float yawDegrees, float halfW, float halfD )
	{
		// The cell spans [x0, x0 + cs] × [y0, y0 + cs] in local units.
		float x0 = GridOriginMinLocal.x + icx * GridCellSize;
		float y0 = GridOriginMinLocal.y + icy * GridCellSize;
		float cs = GridCellSize;
		// The 2% margin (0.0625 units at the default size) stops cells that only touch the
		// footprint edge, or lie on it through float rounding, from being counted.
		float eps = cs * 0.02f;
		// Tests the center first, then each corner. Only these five points are sampled, so a cell
		// counts when one of them lies inside the shrunk footprint.
		if ( PointInRotatedFootprint( x0 + cs * 0.5f, y0 + cs * 0.5f, centerLocal, yawDegrees, halfW, halfD, eps ) )
			return true;
		if ( PointInRotatedFootprint( x0, y0, centerLocal, yawDegrees, halfW, halfD, eps ) ||
		     PointInRotatedFootprint( x0 + cs, y0, centerLocal, yawDegrees, halfW, halfD, eps ) ||
		     PointInRotatedFootprint( x0 + cs, y0 + cs, centerLocal, yawDegrees, halfW, halfD, eps ) ||
		     PointInRotatedFootprint( x0, y0 + cs, centerLocal, yawDegrees, halfW, halfD, eps ) )
			return true;
		return false;
	}

	private static bool PointInRotatedFootprint( float worldLocalX, float worldLocalY, Vector2 centerLocal, float yawDegrees, float halfW,
		float halfD, float eps )
	{
		// Moves the point into the footprint's own frame. It subtracts the center, then rotates by
		// -yaw, undoing the +yaw rotation used in FootprintAxisBoundsInWagonPlane.
		float rx = worldLocalX - centerLocal.x;
		float ry = worldLocalY - centerLocal.y;
		float rad = -yawDegrees * MathF.PI / 180f;
		float cs = MathF.Cos( rad );
		float sn = MathF.Sin( rad );
		float ux = rx * cs - ry * sn;
		float uy = rx * sn + ry * cs;
		// Compares against the half sizes reduced by eps, so a point exactly on the edge is
		// outside.
		return MathF.Abs( ux ) <= halfW - eps && MathF.Abs( uy ) <= halfD - eps;
	}

	public bool TryWorldHitToCell( Vector3 worldHit, out int cx, out int cy )
	{
		// The outputs are set even when the cell is out of range, so callers must check the return
		// value.
		cx = cy = 0;
		var local = GameObject.WorldTransform.PointToLocal( worldHit );
		// Example: local x 0 gives (0 + 87.5) / 3.125 = 28, so cx = 28. Floor, unlike truncation,
		// maps points just below the origin to -1 rather than 0.
		float fx = (local.x - GridOriginMinLocal.x) / GridCellSize;
		float fy = (local.y - GridOriginMinLocal.y) / GridCellSize;
		cx = (int)MathF.Floor( fx );
		cy = (int)MathF.Floor( fy );
		return ValidateCell( cx, cy );
	}

	public Vector3 GetCellWorldCenter( int cx, int cy )
	{
		// Center of one cell at the cube pivot height, used for single-cell placements and their
		// reach test.
		float lx = GridOriginMinLocal.x + (cx + 0.5f) * GridCellSize;
		float ly = GridOriginMinLocal.y + (cy + 0.5f) * GridCellSize;
		float z = GetPlacementCenterLocalZ( BuildableType.Cube );
		var local = new Vector3( lx, ly, z );
		return GameObject.WorldTransform.PointToWorld( local );
	}

	private const string DefaultWoodenChestPrefabPath = "prefabs/buildables/wagon_chest_wood.prefab";

	private bool TryCloneBuildPrefab( string path, string logLabel, out GameObject go )
	{
		go = null;
		// A null or blank path returns false with no warning; only a failed resource lookup is
		// logged.
		var p = path?.Trim() ?? "";
		if ( string.IsNullOrEmpty( p ) )
			return false;
		if ( !ResourceLibrary.TryGet<PrefabFile>( p, out var pf ) || pf == null )
		{
			Log.Warning( $"[WagonBuildGrid] Prefab introuvable ({logLabel}): {p}" );
			return false;
		}

		// On false, go may be null or an invalid clone; the callers here do not use it in that
		// case.
		var scene = SceneUtility.GetPrefabScene( pf );
		go = scene?.Clone();
		return go != null && go.IsValid;
	}

	private bool TryResolvePrefabFile( string path, out PrefabFile pf )
	{
		pf = null;
		var p = path?.Trim() ?? "";
		// True only for a non-blank path that resolves to a non-null PrefabFile.
		return !string.IsNullOrEmpty( p ) && ResourceLibrary.TryGet<PrefabFile>( p, out pf ) && pf != null;
	}

	private bool TryCloneWoodenChestPrefab( out GameObject go )
	{
		// Wraps the preview clone with logging; the warning lists every candidate path that was
		// tried.
		if ( TryCloneWoodenChestPrefabForPreview( out go ) )
			return true;
		Log.Warning( $"[WagonBuildGrid] Prefab coffre introuvable ou clone invalide. Chemins essayés : {string.Join( ", ", EnumerateWoodenChestPrefabPaths() )}" );
		return false;
	}

	/// <summary>Clone du coffre sans log (fantôme construction, preview chantier).</summary>
	public bool TryCloneWoodenChestPrefabForPreview( out GameObject go )
	{
		go = null;
		// Tries each candidate in order and returns the first valid clone; unresolved paths and
		// invalid clones are skipped without a log.
		foreach ( var p in EnumerateWoodenChestPrefabPaths() )
		{
			if ( !TryResolvePrefabFile( p, out var pf ) )
				continue;
			var scene = SceneUtility.GetPrefabScene( pf );
			var clone = scene?.Clone();
			if ( clone == null || !clone.IsValid )
				continue;
			go = clone;
			return true;
		}

		return false;
	}

	private IEnumerable<string> EnumerateWoodenChestPrefabPaths()
	{
		// Case-insensitive set of trimmed inputs, so a configured path equal to the default is not
		// expanded twice. Because this is an iterator, each enumeration builds a new set.
		var seen = new HashSet<string>( StringComparer.OrdinalIgnoreCase );
		foreach ( var s in ExpandPrefabPath( WoodenChestPrefabPath ) )
			yield return s;
		// The built-in default comes second, as the fallback when the configured path is blank or
		// fails to load.
		foreach ( var s in ExpandPrefabPath( DefaultWoodenChestPrefabPath ) )
			yield return s;

		IEnumerable<string> ExpandPrefabPath( string s )
		{
			s = s?.Trim() ?? "";
			if ( string.IsNullOrEmpty( s ) || !seen.Add( s ) )
				yield break;
			// A path already under prefabs/ is yielded as is. Anything else is tried as written,
			// then with prefabs/ prepended, e.g. buildables/workbench.prefab, then
			// prefabs/buildables/workbench.prefab.
			if ( s.StartsWith( "prefabs/", StringComparison.OrdinalIgnoreCase ) )
				yield return s;
			else
			{
				yield return s;
				yield return "prefabs/" + s.TrimStart( '/' );
			}
		}
	}

	private const string DefaultWorkbenchPrefabPath = "prefabs/buildables/workbench.prefab";

	/// <summary>
	/// Same candidate loop as the chest preview clone, over the workbench paths.
	/// </summary>
	public bool TryCloneWorkbenchPrefabForPreview( out GameObject go )
	{
		go = null;
		foreach ( var p in EnumerateWorkbenchPrefabPaths() )
		{
			if ( !TryResolvePrefabFile( p, out var pf ) )
				continue;
			var scene = SceneUtility.GetPrefabScene( pf );
			var clone = scene?.Clone();
			if ( clone == null || !clone.IsValid )
				continue;
			go = clone;
			return true;
		}

		return false;
	}

	private bool TryCloneWorkbenchPrefab( out GameObject go )
	{
		if ( TryCloneWorkbenchPrefabForPreview( out go ) )
			return true;
		Log.Warning( $"[WagonBuildGrid] Prefab établi introuvable ou clone invalide. Chemins essayés : {string.Join( ", ", EnumerateWorkbenchPrefabPaths() )}" );
		return false;
	}

	private IEnumerable<string> EnumerateWorkbenchPrefabPaths()
	{
		var seen = new HashSet<string>( StringComparer.OrdinalIgnoreCase );
		// Configured path first, then the default, with the same expansion rules as for the chest.
		foreach ( var s in ExpandPrefabPath( WorkbenchPrefabPath ) )
			yield return s;
		foreach ( var s in ExpandPrefabPath( DefaultWorkbenchPrefabPath ) )
			yield return s;

		IEnumerable<string> ExpandPrefabPath( string s )
		{
			s = s?.Trim() ?? "";
			if ( string.IsNullOrEmpty( s ) || !seen.Add( s ) )
				yield break;
			if ( s.StartsWith( "prefabs/", StringComparison.OrdinalIgnoreCase ) )
				yield return s;
			else
			{
				yield return s;
				yield return "prefabs/" + s.TrimStart( '/' );
			}
		}
	}

	private const string DefaultCampfirePrefabPath = "prefabs/buildables/campfire.prefab";

	/// <summary>
	/// Le prefab feu de camp utilise le cube dev 50³ : facteur uniforme pour matcher l'empreinte grille.
	/// </summary>
	public Vector3 GetCampfirePrefabLocalScale()
	{
		// With defaults, 5 × 3.125 = 15.625, so s = 0.3125.
		float s = CampfireFootprintLocal.x / DevBoxBase;
		return new Vector3( s, s, s );
	}

	/// <summary>
	/// Same candidate loop as the chest preview clone, over the campfire paths.
	/// </summary>
	public bool TryCloneCampfirePrefabForPreview( out GameObject go )
	{
		go = null;
		foreach ( var p in EnumerateCampfirePrefabPaths() )
		{
			if ( !TryResolvePrefabFile( p, out var pf ) )
				continue;
			var scene = SceneUtility.GetPrefabScene( pf );
			var clone = scene?.Clone();
			if ( clone == null || !clone.IsValid )
				continue;
			go = clone;
			return true;
		}

		return false;
	}

	private bool TryCloneCampfirePrefab( out GameObject go )
	{
		if ( TryCloneCampfirePrefabForPreview( out go ) )
			return true;
		Log.Warning( $"[WagonBuildGrid] Prefab feu de camp introuvable ou clone invalide. Chemins essayés : {string.Join( ", ", EnumerateCampfirePrefabPaths() )}" );
		return false;
	}

	private IEnumerable<string> EnumerateCampfirePrefabPaths()
	{
		var seen = new HashSet<string>( StringComparer.OrdinalIgnoreCase );
		foreach ( var s in ExpandPrefabPath( CampfirePrefabPath ) )
			yield return s;
		foreach ( var s in ExpandPrefabPath( DefaultCampfirePrefabPath ) )
			yield return s;

		IEnumerable<string> ExpandPrefabPath( string s )
		{
			s = s?.Trim() ?? "";
			if ( string.IsNullOrEmpty( s ) || !seen.Add( s ) )
				yield break;
			if ( s.StartsWith( "prefabs/", StringComparison.OrdinalIgnoreCase ) )
				yield return s;
			else
			{
				yield return s;
				yield return "prefabs/" + s.TrimStart( '/' );
			}
		}
	}

	private const string DefaultMetalFurnacePrefabPath = "prefabs/buildables/metal_furnace.prefab";

	/// <summary>
	/// Same candidate loop as the chest preview clone, over the furnace paths.
	/// </summary>
	public bool TryCloneMetalFurnacePrefabForPreview( out GameObject go )
	{
		go = null;
		foreach ( var p in EnumerateMetalFurnacePrefabPaths() )
		{
			if ( !TryResolvePrefabFile( p, out var pf ) )
				continue;
			var scene = SceneUtility.GetPrefabScene( pf );
			var clone = scene?.Clone();
			if ( clone == null || !clone.IsValid )
				continue;
			go = clone;
			return true;
		}

		return false;
	}

	private bool TryCloneMetalFurnacePrefab( out GameObject go )
	{
		if ( TryCloneMetalFurnacePrefabForPreview( out go ) )
			return true;
		Log.Warning( $"[WagonBuildGrid] Prefab four à métaux introuvable ou clone invalide. Chemins essayés : {string.Join( ", ", EnumerateMetalFurnacePrefabPaths() )}" );
		return false;
	}

	private IEnumerable<string> EnumerateMetalFurnacePrefabPaths()
	{
		var seen = new HashSet<string>( StringComparer.OrdinalIgnoreCase );
		foreach ( var s in ExpandPrefabPath( MetalFurnacePrefabPath ) )
			yield return s;
		foreach ( var s in ExpandPrefabPath( DefaultMetalFurnacePrefabPath ) )
			yield return s;

		IEnumerable<string> ExpandPrefabPath( string s )
		{
			s = s?.Trim() ?? "";
			if ( string.IsNullOrEmpty( s ) || !seen.Add( s ) )
				yield break;
			if ( s.StartsWith( "prefabs/", StringComparison.OrdinalIgnoreCase ) )
				yield return s;
			else
			{
				yield return s;
				yield return "prefabs/" + s.TrimStart( '/' );
			}
		}
	}

	private static void EnsureKeyframedTrainPhysics( GameObject go )
	{
		// Gets the Rigidbody on the object itself or adds one, then turns off simulated motion and
		// gravity. The body is then moved only through its transform, under the wagon parent.
		if ( go == null || !go.IsValid )
			return;
		var rb = go.Components.Get<Rigidbody>( FindMode.InSelf );
		if ( rb == null )
			rb = go.Components.Create<Rigidbody>( true );
		rb.MotionEnabled = false;
		rb.Gravity = false;
	}

	public bool TryPlaceBlockHost( int cx, int cy, float yawDegrees, BuildableType buildableType = BuildableType.Cube )
	{
		// Only the host, or an offline game, may change the grid.
		if ( !GameNetworkAuthority.IsOfflineOrHost )
			return false;
		// Multi-cell kinds go to their own methods; only the remaining kinds reach the single-cell
		// path below.
		if ( buildableType == BuildableType.Sawmill )
			return TryPlaceSawmillHost( cx, cy, yawDegrees );
		if ( buildableType == BuildableType.WoodenChest )
			return TryPlaceWoodenChestHost( cx, cy, yawDegrees );
		if ( buildableType == BuildableType.Workbench )
			return TryPlaceWorkbenchHost( cx, cy, yawDegrees );
		if ( buildableType == BuildableType.Campfire )
			return TryPlaceCampfireHost( cx, cy, yawDegrees );
		if ( buildableType == BuildableType.MetalFurnace )
			return TryPlaceMetalFurnaceHost( cx, cy, yawDegrees );

		// A single cell must be in range and unused; yaw only rotates the visual, not the cell
		// set.
		if ( !ValidateCell( cx, cy ) )
			return false;
		if ( IsOccupied( cx, cy ) )
			return false;

		float lx = GridOriginMinLocal.x + (cx + 0.5f) * GridCellSize;
		float ly = GridOriginMinLocal.y + (cy + 0.5f) * GridCellSize;
		float lz = GetPlacementCenterLocalZ( BuildableType.Cube );

		// The prefab path comes first; if cloning fails, the dev-box block below is built instead.
		// A cube placement therefore fails only on the cell checks above.
		if ( TryCloneBuildPrefab( CubePrefabPath, "cube wagon", out var go ) )
		{
			if ( !go.Tags.Has( "train_floor" ) )
				go.Tags.Add( "train_floor" );
			// Uses the same NetworkMode as the grid's own object.
			go.NetworkMode = GameObject.NetworkMode;
			go.Name = $"WagonBlock_{cx}_{cy}";
			// Parent is assigned before the local transform, so the values below are in the
			// wagon's local space.
			go.Parent = GameObject;
			go.LocalPosition = new Vector3( lx, ly, lz );
			go.LocalRotation = Rotation.FromYaw( yawDegrees );
			// One cell wide: 3.125 / 50 = 0.0625 on the dev-box scale.
			float s = GridCellSize / DevBoxBase;
			go.LocalScale = new Vector3( s, s, s );
			EnsureKeyframedTrainPhysics( go );
			go.Enabled = true;
			go.NetworkSpawn();

			// Recorded only after spawning; from then on this cell key maps to the block.
			_blocks[(cx, cy)] = go;
			return true;
		}

		// Created disabled so its components are configured before it is enabled and spawned.
		go = new GameObject( false, $"WagonBlock_{cx}_{cy}" );
		go.Tags.Add( "train_floor" );
		go.NetworkMode = GameObject.NetworkMode;
		go.Parent = GameObject;
		go.LocalPosition = new Vector3( lx, ly, lz );
		go.LocalRotation = Rotation.FromYaw( yawDegrees );
		float uniform = GridCellSize / DevBoxBase;
		go.LocalScale = new Vector3( uniform, uniform, uniform );

		var mr = go.Components.Create<ModelRenderer>( true );
		mr.Model = Model.Load( DevBoxModel );
		mr.Tint = Color.White;

		var box = go.Components.Create<BoxCollider>( true );
		// Collider size in the object's own units; with the 0.0625 scale it matches one 3.125-unit
		// cell.
		box.Scale = new Vector3( DevBoxBase, DevBoxBase, DevBoxBase );

		var rb = go.Components.Create<Rigidbody>( true );
		rb.MotionEnabled = false;
		rb.Gravity = false;

		go.Enabled = true;
		go.NetworkSpawn();

		_blocks[(cx, cy)] = go;
		return true;
	}

	private bool TryPlaceSawmillHost( int cx, int cy, float yawDegrees )
	{
		// The collect call checks every covered cell and leaves them in _footprintCellScratch for
		// the loop at the end.
		if ( !TryCollectSawmillOccupiedCells( cx, cy, yawDegrees, requireAllFree: true, _footprintCellScratch ) )
			return false;
		// The sawmill has no fallback object: a failed clone places nothing and reserves nothing.
		if ( !TryCloneBuildPrefab( SawmillPrefabPath, "scierie", out var go ) )
			return false;

		if ( !go.Tags.Has( "train_floor" ) )
			go.Tags.Add( "train_floor" );
		go.NetworkMode = GameObject.NetworkMode;
		go.Name = $"Sawmill_{cx}_{cy}";
		go.Parent = GameObject;
		var c = GetSawmillPlacementCenterLocal( cx, cy );
		float placeZ = GetPlacementCenterLocalZ( BuildableType.Sawmill );
		go.LocalPosition = new Vector3( c.x, c.y, placeZ );
		go.LocalRotation = Rotation.FromYaw( yawDegrees );
		EnsureKeyframedTrainPhysics( go );
		go.Enabled = true;
		go.NetworkSpawn();

		// Every covered cell points at the same object, so any one of them can later find and free
		// the whole sawmill.
		foreach ( var key in _footprintCellScratch )
			_blocks[key] = go;
		return true;
	}

	private bool TryPlaceWoodenChestHost( int cx, int cy, float yawDegrees )
	{
		if ( !TryCollectRotatedFootprintOccupiedCells( cx, cy, yawDegrees, WoodenChestFootprintLocal, requireAllFree: true, _footprintCellScratch ) )
			return false;

		_ = WoodenChestFootprintLocal;
		var c = GetWoodenChestPlacementCenterLocal( cx, cy );
		float placeZ = GetPlacementCenterLocalZ( BuildableType.WoodenChest );

		GameObject go;
		// A cloned prefab gets the chest component only if it lacks one; the fallback box always
		// gets it.
		if ( TryCloneWoodenChestPrefab( out var cloned ) )
		{
			go = cloned;
			if ( !go.Tags.Has( "train_floor" ) )
				go.Tags.Add( "train_floor" );
			go.NetworkMode = GameObject.NetworkMode;
			go.Name = $"WagonChest_{cx}_{cy}";
			go.Parent = GameObject;
			go.LocalPosition = new Vector3( c.x, c.y, placeZ );
			go.LocalRotation = Rotation.FromYaw( yawDegrees );
			go.LocalScale = GetWoodenChestPrefabLocalScale();
			if ( go.Components.Get<WagonChestBuildable>( FindMode.InSelf ) == null )
				go.Components.Create<WagonChestBuildable>( true );
		}
		else
		{
			go = new GameObject( false, $"WagonChest_{cx}_{cy}" );
			go.Tags.Add( "train_floor" );
			go.NetworkMode = GameObject.NetworkMode;
			go.Parent = GameObject;
			go.LocalPosition = new Vector3( c.x, c.y, placeZ );
			go.LocalRotation = Rotation.FromYaw( yawDegrees );
			go.LocalScale = GetWoodenChestPrefabLocalScale();

			var mr = go.Components.Create<ModelRenderer>( true );
			mr.Model = Model.Load( DevBoxModel );
			mr.Tint = new Color( 0.55f, 0.36f, 0.2f, 1f );

			var box = go.Components.Create<BoxCollider>( true );
			box.Scale = new Vector3( DevBoxBase, DevBoxBase, DevBoxBase );

			var rb = go.Components.Create<Rigidbody>( true );
			rb.MotionEnabled = false;
			rb.Gravity = false;

			go.Components.Create<WagonChestBuildable>( true );
		}

		// Runs for both the cloned and the fallback chest, before the physics setup and spawn.
		ChestLootTable.DisableForPlayerPlacedChest( go );

		// Also applied to the fallback box, which already has a Rigidbody with the same settings,
		// so there it only sets them again.
		EnsureKeyframedTrainPhysics( go );
		go.Enabled = true;
		go.NetworkSpawn();

		foreach ( var key in _footprintCellScratch )
			_blocks[key] = go;
		return true;
	}

	private bool TryPlaceWorkbenchHost( int cx, int cy, float yawDegrees )
	{
		if ( !TryCollectRotatedFootprintOccupiedCells( cx, cy, yawDegrees, WorkbenchFootprintLocal, requireAllFree: true, _footprintCellScratch ) )
			return false;

		var c = GetWorkbenchPlacementCenterLocal( cx, cy );
		float placeZ = GetPlacementCenterLocalZ( BuildableType.Workbench );

		GameObject go;
		if ( TryCloneWorkbenchPrefab( out var cloned ) )
		{
			go = cloned;
			if ( !go.Tags.Has( "train_floor" ) )
				go.Tags.Add( "train_floor" );
			go.NetworkMode = GameObject.NetworkMode;
			go.Name = $"Workbench_{cx}_{cy}";
			go.Parent = GameObject;
			go.LocalPosition = new Vector3( c.x, c.y, placeZ );
			go.LocalRotation = Rotation.FromYaw( yawDegrees );
			// Non-uniform scale from GetWorkbenchPrefabLocalScale; the fallback box below uses the
			// same value.
			go.LocalScale = GetWorkbenchPrefabLocalScale();
			if ( go.Components.Get<WorkbenchBuildable>( FindMode.InSelf ) == null )
				go.Components.Create<WorkbenchBuildable>( true );
		}
		else
		{
			go = new GameObject( false, $"Workbench_{cx}_{cy}" );
			go.Tags.Add( "train_floor" );
			go.NetworkMode = GameObject.NetworkMode;
			go.Parent = GameObject;
			go.LocalPosition = new Vector3( c.x, c.y, placeZ );
			go.LocalRotation = Rotation.FromYaw( yawDegrees );
			go.LocalScale = GetWorkbenchPrefabLocalScale();

			var mr = go.Components.Create<ModelRenderer>( true );
			mr.Model = Model.Load( DevBoxModel );
			mr.Tint = new Color( 0.38f, 0.45f, 0.58f, 1f );

			var box = go.Components.Create<BoxCollider>( true );
			box.Scale = new Vector3( DevBoxBase, DevBoxBase, DevBoxBase );

			var rb = go.Components.Create<Rigidbody>( true );
			rb.MotionEnabled = false;
			rb.Gravity = false;

			go.Components.Create<WorkbenchBuildable>( true );
		}

		EnsureKeyframedTrainPhysics( go );
		go.Enabled = true;
		go.NetworkSpawn();

		foreach ( var key in _footprintCellScratch )
			_blocks[key] = go;
		return true;
	}

	private bool TryPlaceCampfireHost( int cx, int cy, float yawDegrees )
	{
		if ( !TryCollectRotatedFootprintOccupiedCells( cx, cy, yawDegrees, CampfireFootprintLocal, requireAllFree: true, _footprintCellScratch ) )
			return false;

		var c = GetCampfirePlacementCenterLocal( cx, cy );
		float placeZ = GetPlacementCenterLocalZ( BuildableType.Campfire );

		GameObject go;
		if ( TryCloneCampfirePrefab( out var cloned ) )
		{
			go = cloned;
			if ( !go.Tags.Has( "train_floor" ) )
				go.Tags.Add( "train_floor" );
			go.NetworkMode = GameObject.NetworkMode;
			go.Name = $"Campfire_{cx}_{cy}";
			go.Parent = GameObject;
			go.LocalPosition = new Vector3( c.x, c.y, placeZ );
			go.LocalRotation = Rotation.FromYaw( yawDegrees );
			go.LocalScale = GetCampfirePrefabLocalScale();
			if ( go.Components.Get<CampfireBuildable>( FindMode.InSelf ) == null )
				go.Components.Create<CampfireBuildable>( true );
		}
		else
		{
			go = new GameObject( false, $"Campfire_{cx}_{cy}" );
			go.Tags.Add( "train_floor" );
			go.NetworkMode = GameObject.NetworkMode;
			go.Parent = GameObject;
			go.LocalPosition = new Vector3( c.x, c.y, placeZ );
			go.LocalRotation = Rotation.FromYaw( yawDegrees );
			go.LocalScale = GetCampfirePrefabLocalScale();

			var mr = go.Components.Create<ModelRenderer>( true );
			mr.Model = Model.Load( DevBoxModel );
			mr.Tint = new Color( 0.72f, 0.38f, 0.18f, 1f );

			var box = go.Components.Create<BoxCollider>( true );
			box.Scale = new Vector3( DevBoxBase, DevBoxBase, DevBoxBase );

			var rb = go.Components.Create<Rigidbody>( true );
			rb.MotionEnabled = false;
			rb.Gravity = false;

			go.Components.Create<CampfireBuildable>( true );
		}

		EnsureKeyframedTrainPhysics( go );
		go.Enabled = true;
		go.NetworkSpawn();

		foreach ( var key in _footprintCellScratch )
			_blocks[key] = go;
		return true;
	}

	private bool TryPlaceMetalFurnaceHost( int cx, int cy, float yawDegrees )
	{
		// The furnace reserves the chest footprint and uses the chest center and scale. At the
		// same anchor and yaw it covers exactly the chest's cells.
		if ( !TryCollectRotatedFootprintOccupiedCells( cx, cy, yawDegrees, WoodenChestFootprintLocal, requireAllFree: true, _footprintCellScratch ) )
			return false;

		var c = GetWoodenChestPlacementCenterLocal( cx, cy );
		float placeZ = GetPlacementCenterLocalZ( BuildableType.MetalFurnace );

		GameObject go;
		if ( TryCloneMetalFurnacePrefab( out var cloned ) )
		{
			go = cloned;
			if ( !go.Tags.Has( "train_floor" ) )
				go.Tags.Add( "train_floor" );
			go.NetworkMode = GameObject.NetworkMode;
			go.Name = $"MetalFurnace_{cx}_{cy}";
			go.Parent = GameObject;
			go.LocalPosition = new Vector3( c.x, c.y, placeZ );
			go.LocalRotation = Rotation.FromYaw( yawDegrees );
			go.LocalScale = GetWoodenChestPrefabLocalScale();
			if ( go.Components.Get<MetalFurnaceBuildable>( FindMode.InSelf ) == null )
				go.Components.Create<MetalFurnaceBuildable>( true );
		}
		else
		{
			go = new GameObject( false, $"MetalFurnace_{cx}_{cy}" );
			go.Tags.Add( "train_floor" );
			go.NetworkMode = GameObject.NetworkMode;
			go.Parent = GameObject;
			go.LocalPosition = new Vector3( c.x, c.y, placeZ );
			go.LocalRotation = Rotation.FromYaw( yawDegrees );
			go.LocalScale = GetWoodenChestPrefabLocalScale();

			var mr = go.Components.Create<ModelRenderer>( true );
			mr.Model = Model.Load( DevBoxModel );
			mr.Tint = new Color( 0.48f, 0.44f, 0.42f, 1f );

			var box = go.Components.Create<BoxCollider>( true );
			box.Scale = new Vector3( DevBoxBase, DevBoxBase, DevBoxBase );

			var rb = go.Components.Create<Rigidbody>( true );
			rb.MotionEnabled = false;
			rb.Gravity = false;

			go.Components.Create<MetalFurnaceBuildable>( true );
		}

		EnsureKeyframedTrainPhysics( go );
		go.Enabled = true;
		go.NetworkSpawn();

		foreach ( var key in _footprintCellScratch )
			_blocks[key] = go;
		return true;
	}

	/// <summary>Si la recette est vide → placement immédiat. Sinon → fantôme chantier + réservation des cases.</summary>
	public bool TryStartConstructionOrPlaceHost( int cx, int cy, float yawDegrees, BuildableType bt )
	{
		if ( !GameNetworkAuthority.IsOfflineOrHost )
			return false;
		// An empty recipe skips construction and places the final object at once, cubes included.
		if ( BuildableRecipes.GetMaterials( bt ).Count == 0 )
			return TryPlaceBlockHost( cx, cy, yawDegrees, bt );
		if ( bt == BuildableType.Sawmill )
			return TryStartSawmillConstructionSiteHost( cx, cy, yawDegrees );
		if ( bt == BuildableType.WoodenChest )
			return TryStartWoodenChestConstructionSiteHost( cx, cy, yawDegrees );
		if ( bt == BuildableType.Workbench )
			return TryStartWorkbenchConstructionSiteHost( cx, cy, yawDegrees );
		if ( bt == BuildableType.Campfire )
			return TryStartCampfireConstructionSiteHost( cx, cy, yawDegrees );
		if ( bt == BuildableType.MetalFurnace )
			return TryStartMetalFurnaceConstructionSiteHost( cx, cy, yawDegrees );
		// Any other kind with a non-empty recipe is rejected.
		return false;
	}

	private bool TryStartSawmillConstructionSiteHost( int cx, int cy, float yawDegrees )
	{
		// The site reserves the cells the finished sawmill will need, so nothing else can be
		// placed there during construction.
		if ( !TryCollectSawmillOccupiedCells( cx, cy, yawDegrees, requireAllFree: true, _footprintCellScratch ) )
			return false;

		var go = new GameObject( false, $"WagonConstruction_{cx}_{cy}" );
		go.NetworkMode = GameObject.NetworkMode;
		go.Parent = GameObject;
		var c = GetSawmillPlacementCenterLocal( cx, cy );
		float placeZ = GetPlacementCenterLocalZ( BuildableType.Sawmill );
		go.LocalPosition = new Vector3( c.x, c.y, placeZ );
		go.LocalRotation = Rotation.FromYaw( yawDegrees );

		// The site stores the grid, anchor, yaw and kind, which HostFinalizeConstructionFromSite
		// later replays through TryPlaceBlockHost.
		var site = go.Components.Create<WagonConstructionSite>( true );
		site.Grid = this;
		site.AnchorCx = cx;
		site.AnchorCy = cy;
		site.YawDegrees = yawDegrees;
		site.Kind = BuildableType.Sawmill;
		WagonConstructionSite.HostSetupVisual( go, site.Kind, this, SawmillPrefabPath );

		go.Enabled = true;
		go.NetworkSpawn();

		// These cells map to the site object; ReleaseCellsOwnedBy frees them when the site is
		// finalized.
		foreach ( var key in _footprintCellScratch )
			_blocks[key] = go;
		return true;
	}

	private bool TryStartWoodenChestConstructionSiteHost( int cx, int cy, float yawDegrees )
	{
		// Same flow as the sawmill site, with the chest footprint and center.
		if ( !TryCollectRotatedFootprintOccupiedCells( cx, cy, yawDegrees, WoodenChestFootprintLocal, requireAllFree: true, _footprintCellScratch ) )
			return false;

		var go = new GameObject( false, $"WagonConstruction_Chest_{cx}_{cy}" );
		go.NetworkMode = GameObject.NetworkMode;
		go.Parent = GameObject;
		var c = GetWoodenChestPlacementCenterLocal( cx, cy );
		float placeZ = GetPlacementCenterLocalZ( BuildableType.WoodenChest );
		go.LocalPosition = new Vector3( c.x, c.y, placeZ );
		go.LocalRotation = Rotation.FromYaw( yawDegrees );

		var site = go.Components.Create<WagonConstructionSite>( true );
		site.Grid = this;
		site.AnchorCx = cx;
		site.AnchorCy = cy;
		site.YawDegrees = yawDegrees;
		site.Kind = BuildableType.WoodenChest;
		WagonConstructionSite.HostSetupVisual( go, site.Kind, this, SawmillPrefabPath );

		go.Enabled = true;
		go.NetworkSpawn();

		foreach ( var key in _footprintCellScratch )
			_blocks[key] = go;
		return true;
	}

	private bool TryStartWorkbenchConstructionSiteHost( int cx, int cy, float yawDegrees )
	{
		// Same flow as the sawmill site, with the workbench footprint and center.
		if ( !TryCollectRotatedFootprintOccupiedCells( cx, cy, yawDegrees, WorkbenchFootprintLocal, requireAllFree: true, _footprintCellScratch ) )
			return false;

		var go = new GameObject( false, $"WagonConstruction_Workbench_{cx}_{cy}" );
		go.NetworkMode = GameObject.NetworkMode;
		go.Parent = GameObject;
		var c = GetWorkbenchPlacementCenterLocal( cx, cy );
		float placeZ = GetPlacementCenterLocalZ( BuildableType.Workbench );
		go.LocalPosition = new Vector3( c.x, c.y, placeZ );
		go.LocalRotation = Rotation.FromYaw( yawDegrees );

		var site = go.Components.Create<WagonConstructionSite>( true );
		site.Grid = this;
		site.AnchorCx = cx;
		site.AnchorCy = cy;
		site.YawDegrees = yawDegrees;
		site.Kind = BuildableType.Workbench;
		WagonConstructionSite.HostSetupVisual( go, site.Kind, this, SawmillPrefabPath );

		go.Enabled = true;
		go.NetworkSpawn();

		foreach ( var key in _footprintCellScratch )
			_blocks[key] = go;
		return true;
	}

	private bool TryStartCampfireConstructionSiteHost( int cx, int cy, float yawDegrees )
	{
		// Same flow as the sawmill site, with the campfire footprint and center.
		if ( !TryCollectRotatedFootprintOccupiedCells( cx, cy, yawDegrees, CampfireFootprintLocal, requireAllFree: true, _footprintCellScratch ) )
			return false;

		var go = new GameObject( false, $"WagonConstruction_Campfire_{cx}_{cy}" );
		go.NetworkMode = GameObject.NetworkMode;
		go.Parent = GameObject;
		var c = GetCampfirePlacementCenterLocal( cx, cy );
		float placeZ = GetPlacementCenterLocalZ( BuildableType.Campfire );
		go.LocalPosition = new Vector3( c.x, c.y, placeZ );
		go.LocalRotation = Rotation.FromYaw( yawDegrees );

		var site = go.Components.Create<WagonConstructionSite>( true );
		site.Grid = this;
		site.AnchorCx = cx;
		site.AnchorCy = cy;
		site.YawDegrees = yawDegrees;
		site.Kind = BuildableType.Campfire;
		WagonConstructionSite.HostSetupVisual( go, site.Kind, this, SawmillPrefabPath );

		go.Enabled = true;
		go.NetworkSpawn();

		foreach ( var key in _footprintCellScratch )
			_blocks[key] = go;
		return true;
	}

	private bool TryStartMetalFurnaceConstructionSiteHost( int cx, int cy, float yawDegrees )
	{
		// Same flow as the sawmill site, reusing the chest footprint and center as the final
		// furnace does.
		if ( !TryCollectRotatedFootprintOccupiedCells( cx, cy, yawDegrees, WoodenChestFootprintLocal, requireAllFree: true, _footprintCellScratch ) )
			return false;

		var go = new GameObject( false, $"WagonConstruction_MetalFurnace_{cx}_{cy}" );
		go.NetworkMode = GameObject.NetworkMode;
		go.Parent = GameObject;
		var c = GetWoodenChestPlacementCenterLocal( cx, cy );
		float placeZ = GetPlacementCenterLocalZ( BuildableType.MetalFurnace );
		go.LocalPosition = new Vector3( c.x, c.y, placeZ );
		go.LocalRotation = Rotation.FromYaw( yawDegrees );

		var site = go.Components.Create<WagonConstructionSite>( true );
		site.Grid = this;
		site.AnchorCx = cx;
		site.AnchorCy = cy;
		site.YawDegrees = yawDegrees;
		site.Kind = BuildableType.MetalFurnace;
		WagonConstructionSite.HostSetupVisual( go, site.Kind, this, SawmillPrefabPath );

		go.Enabled = true;
		go.NetworkSpawn();

		foreach ( var key in _footprintCellScratch )
			_blocks[key] = go;
		return true;
	}

	/// <summary>Host : recette satisfaite → retire le chantier et pose le bâtiment final.</summary>
	public void HostFinalizeConstructionFromSite( WagonConstructionSite site )
	{
		if ( !GameNetworkAuthority.IsOfflineOrHost )
			return;
		if ( site == null || !site.IsValid )
			return;
		var go = site.GameObject;
		if ( !go.IsValid )
			return;
		// Anchor, yaw and kind are read before the site object is destroyed.
		int cx = site.AnchorCx;
		int cy = site.AnchorCy;
		float yaw = site.YawDegrees;
		var kind = site.Kind;

		// Order matters here. The cells are freed first because TryPlaceBlockHost checks them
		// again, and the site's own reservation would fail that check. If the placement still
		// fails, the site is already gone and its cells stay free.
		ReleaseCellsOwnedBy( go );
		go.Destroy();
		TryPlaceBlockHost( cx, cy, yaw, kind );
	}

	[Rpc.Host]
	public void RpcHostTryPlace( int cx, int cy, float yawDegrees, int buildableTypeOrdinal )
	{
		// Host-only RPC body; Rpc.Caller identifies the connection, which must map to a player in
		// this scene.
		if ( !Networking.IsHost )
			return;

		var c = Rpc.Caller;
		if ( c == null )
			return;

		var pc = ScenePlayerRegistry.FindByOwner( GameObject.Scene, c );
		if ( pc == null )
			return;

		// An unknown ordinal falls back to Cube rather than being rejected.
		var bt = Enum.IsDefined( typeof( BuildableType ), buildableTypeOrdinal )
			? (BuildableType)buildableTypeOrdinal
			: BuildableType.Cube;

		// Each branch checks the footprint and picks the reference point for the reach test. The
		// host placement methods called below repeat the footprint check.
		Vector3 refWorld;
		if ( bt == BuildableType.Sawmill )
		{
			if ( !IsSawmillFootprintFree( cx, cy, yawDegrees ) )
				return;
			refWorld = GetSawmillPlacementCenterWorld( cx, cy );
		}
		else if ( bt == BuildableType.WoodenChest )
		{
			if ( !IsWoodenChestFootprintFree( cx, cy, yawDegrees ) )
				return;
			refWorld = GetWoodenChestPlacementCenterWorld( cx, cy );
		}
		else if ( bt == BuildableType.Workbench )
		{
			if ( !IsWorkbenchFootprintFree( cx, cy, yawDegrees ) )
				return;
			refWorld = GetWorkbenchPlacementCenterWorld( cx, cy );
		}
		else if ( bt == BuildableType.Campfire )
		{
			if ( !IsCampfireFootprintFree( cx, cy, yawDegrees ) )
				return;
			refWorld = GetCampfirePlacementCenterWorld( cx, cy );
		}
		else if ( bt == BuildableType.MetalFurnace )
		{
			if ( !IsMetalFurnaceFootprintFree( cx, cy, yawDegrees ) )
				return;
			refWorld = GetMetalFurnacePlacementCenterWorld( cx, cy );
		}
		else
		{
			if ( !ValidateCell( cx, cy ) || IsOccupied( cx, cy ) )
				return;
			refWorld = GetCellWorldCenter( cx, cy );
		}

		// Reach is measured from the player's world position to the placement center, 420 units by
		// default.
		if ( (pc.WorldPosition - refWorld).Length > HostPlaceMaxDistance )
			return;
		TryStartConstructionOrPlaceHost( cx, cy, yawDegrees, bt );
	}

	/// <summary>Raycast monde → occupant de cette grille (enfant direct ou cellule au sol).</summary>
	public bool TryResolveDestroyTargetFromHit( SceneTraceResult tr, out GameObject root, out int cx, out int cy )
	{
		root = null;
		cx = cy = 0;
		// Only valid hits on objects under this grid count; the component lookup searches the hit
		// and its ancestors.
		if ( !tr.Hit || tr.GameObject is not { } hit || !hit.IsValid )
			return false;
		if ( hit.Components.Get<WagonBuildGrid>( FindMode.InSelf | FindMode.InAncestors ) != this )
			return false;

		// Le training wheel porte WagonBuildGrid + collider ; ne jamais le supprimer par raycast (sinon la ligne de blocs
		// « entre » roues se vide : tout ce qui suit dans _blocks n’a plus de ligne).
		for ( var g = hit; g != null && g.IsValid; g = g.Parent )
		{
			// Walks up from the hit to the direct child of the grid root; reaching the root itself
			// leaves root null.
			if ( g.Parent == GameObject )
			{
				root = g;
				break;
			}

			if ( g == GameObject )
				break;
		}

		// A direct child that is not in _blocks returns false here, without trying the cell
		// fallback.
		if ( root != null && root.IsValid )
			return TryFindCellForBlockRoot( root, out cx, out cy );

		// Quad fantôme : pas enfant du master, mais sur le sol du wagon — résoudre la case sous le rayon.
		if ( !TryWorldHitToCell( tr.HitPosition, out cx, out cy ) )
			return false;
		// The cell under the hit must be occupied, and its owner must still be a direct child of
		// the grid.
		if ( !IsOccupied( cx, cy ) )
			return false;
		root = _blocks[(cx, cy)];
		return root is { IsValid: true } && root.Parent == GameObject;
	}

	private bool TryFindCellForBlockRoot( GameObject blockRoot, out int cx, out int cy )
	{
		// Returns the first matching cell in dictionary order. For a multi-cell object that may be
		// any of its cells, not only the anchor, and each of them resolves to the same owner for
		// destruction.
		foreach ( var kv in _blocks )
		{
			if ( ReferenceEquals( kv.Value, blockRoot ) )
			{
				cx = kv.Key.Cx;
				cy = kv.Key.Cy;
				return true;
			}
		}

		cx = cy = 0;
		return false;
	}

	/// <summary>Host / offline : détruit l'occupant de la cellule si le joueur est à portée.</summary>
	public void HostTryDestroyAtCellForPlayer( PlayerController pc, int cx, int cy )
	{
		if ( !GameNetworkAuthority.IsOfflineOrHost )
			return;
		if ( pc == null || !pc.IsValid )
			return;
		// The cell must be in range and occupied, and its owner must be a valid direct child of
		// the grid.
		if ( !ValidateCell( cx, cy ) || !IsOccupied( cx, cy ) )
			return;
		var go = _blocks[(cx, cy)];
		if ( go == null || !go.IsValid || go.Parent != GameObject )
			return;

		// Reach is measured to the occupant's pivot, not to the chosen cell. A large building can
		// be removed through any of its cells if its center is in range.
		if ( (pc.WorldPosition - go.WorldPosition).Length > HostPlaceMaxDistance )
			return;

		// Drops are spawned while the object still exists, then its cells are freed, then it is
		// destroyed.
		WagonBuildDestructionDrops.HostSpawnEverythingBeforeDestroy( Scene, go );

		ReleaseCellsOwnedBy( go );
		// Checked again because the drop step ran on this same object first.
		if ( go.IsValid )
			go.Destroy();
	}

	[Rpc.Host]
	public void RpcHostTryDestroy( int cx, int cy )
	{
		// Resolves the caller as RpcHostTryPlace does; HostTryDestroyAtCellForPlayer then applies
		// the range and occupancy checks.
		if ( !Networking.IsHost )
			return;

		var c = Rpc.Caller;
		if ( c == null )
			return;

		var pc = ScenePlayerRegistry.FindByOwner( GameObject.Scene, c );
		if ( pc == null )
			return;
		HostTryDestroyAtCellForPlayer( pc, cx, cy );
	}
}
