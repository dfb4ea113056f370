using Sandbox;

/// <summary>
/// At startup (host/offline), paints a terrain material (e.g. "gravel") along the rail path.
/// Place this component anywhere in the scene (e.g. on the TrainRail GameObject).
///
/// How it works:
/// - Samples <see cref="TrainRailPath"/> at regular intervals.
/// - For each sample point, finds the terrain pixel under it.
/// - Writes the gravel material index to <c>TerrainStorage.ControlMap</c>.
/// - Applies the change to the <c>Terrain</c> component.
///
/// The material is identified by the <see cref="GravelContains"/> substring matched against
/// each terrain material's resource path (case-insensitive), same logic as <see cref="BiomeMapConfig"/>.
/// </summary>
[Title( "Rail Terrain Painter" ),
	Description( "At startup (host/offline), paints a terrain material (e.g. \"gravel\") along the rail path. " +
				 "Place this component anywhere in the scene (e.g. on the TrainRail GameObject). " +
				 "How it works: " +
				 "- Samples <see cref=\"TrainRailPath\"/> at regular intervals. " +
				 "- For each sample point, finds the terrain pixel under it. " +
				 "- Writes the gravel material index to <code>TerrainStorage.ControlMap</code>. " +
				 "- Applies the change to the <code>Terrain</code> component. " +
				 "The material is identified by the <see cref=\"GravelContains\"/> substring matched against " +
				 "each terrain material's resource path (case-insensitive), same logic as <see cref=\"BiomeMapConfig\"/>." )]
public sealed class RailTerrainPainter : Component
{
	[Property, DefaultValue( "gravel" ), Description( "Substring to find the gravel terrain material (case-insensitive)." )]
	public string GravelContains { get; set; } = "gravel";

	[Property, Range( 20, 500 ), DefaultValue( 120f ), Description( "Half-width in world units painted on each side of the rail." )]
	public float PaintHalfWidth { get; set; } = 120f;

	[Property, Range( 10, 500 ), DefaultValue( 80f ), Description( "Distance between samples along the rail (smaller = more accurate but heavier at startup)." )]
	public float SampleInterval { get; set; } = 80f;

	[Property]
	public TrainRailPath RailPath { get; set; }

	protected override void OnStart()
	{
		if ( !GameNetworkAuthority.IsOfflineOrHost )
			return;

		if ( RailPath is null )
			RailPath = Scene.GetAllComponents<TrainRailPath>().FirstOrDefault();

		if ( RailPath is null )
		{
			Log.Warning( "[RailTerrainPainter] No TrainRailPath found." );
			return;
		}

		var terrain = Scene.GetAllComponents<Terrain>().FirstOrDefault();
		if ( terrain is null || terrain.Storage is null )
		{
			Log.Warning( "[RailTerrainPainter] No Terrain found." );
			return;
		}

		PaintGravelUnderRail( RailPath, terrain );
	}

	/// <summary>
	/// Peint le sous-sol gravillon pour une voie (éditeur : voie sélectionnée ; runtime : défaut depuis <see cref="RailPath"/>).
	/// </summary>
	public void PaintNow( TrainRailPath pathOverride = null )
	{
		var path = pathOverride ?? RailPath;
		if ( path is null )
			path = Scene.GetAllComponents<TrainRailPath>().FirstOrDefault();
		RailPath = path;

		var terrain = Scene.GetAllComponents<Terrain>().FirstOrDefault();
		if ( terrain is null || terrain.Storage is null )
		{
			Log.Warning( "[RailTerrainPainter] PaintNow: Terrain introuvable." );
			return;
		}

		if ( RailPath is null )
		{
			Log.Warning( "[RailTerrainPainter] PaintNow: aucun TrainRailPath." );
			return;
		}

		RailPath.Rebuild();
		PaintGravelUnderRail( RailPath, terrain );
	}

	private void PaintGravelUnderRail( TrainRailPath rail, Terrain terrain )
	{
		var storage = terrain.Storage;
		if ( storage?.ControlMap is null || storage.ControlMap.Length == 0 )
			return;

		// find gravel material index
		int gravelIndex = FindMaterialIndex( storage, GravelContains );
		if ( gravelIndex < 0 )
		{
			Log.Warning( $"[RailTerrainPainter] Terrain material containing '{GravelContains}' not found." );
			return;
		}

		int resolution = storage.Resolution;
		float terrainSize = storage.TerrainSize;
		var invWorld = terrain.WorldTransform;

		float totalLength = rail.TotalLength;
		if ( totalLength < 1f )
			return;

		int sampleCount = Math.Max( 2, (int)(totalLength / SampleInterval) + 1 );
		var painted = new HashSet<int>();

		for ( int i = 0; i <= sampleCount; i++ )
		{
			float dist = sampleCount <= 1 ? 0f : (float)i / sampleCount * totalLength;
			var worldPt = rail.Evaluate( dist );

			// convert world point to terrain local space
			int halfPx = (int)Math.Ceiling( PaintHalfWidth / terrainSize * resolution );
			var local = invWorld.PointToLocal( worldPt );

			// terrain pixel coords
			float u = local.x / terrainSize;
			float v = local.y / terrainSize;
			int cx = (int)(u * resolution);
			int cy = (int)(v * resolution);

			for ( int dy = -halfPx; dy <= halfPx; dy++ )
			for ( int dx = -halfPx; dx <= halfPx; dx++ )
			{
				if ( dx * dx + dy * dy > halfPx * halfPx )
					continue;

				int px = cx + dx;
				int py = cy + dy;
				if ( px < 0 || px >= resolution || py < 0 || py >= resolution )
					continue;

				int idx = py * resolution + px;
				if ( painted.Contains( idx ) )
					continue;
				painted.Add( idx );

				// set lowest 5 bits to gravel index, preserve higher bits
				uint ctrl = storage.ControlMap[idx];
				ctrl = (ctrl & 0xFFFFFFE0u) | (uint)(gravelIndex & 0x1F);
				storage.ControlMap[idx] = ctrl;
			}
		}

		// apply the modified control map to the terrain
		terrain.SyncGPUTexture();

		Log.Info( $"[RailTerrainPainter] Painted {painted.Count} terrain pixels with '{GravelContains}' (mat index {gravelIndex})." );
	}

	private static int FindMaterialIndex( TerrainStorage storage, string contains )
	{
		if ( storage.Materials is null )
			return -1;

		for ( int i = 0; i < storage.Materials.Count; i++ )
		{
			var mat = storage.Materials[i];
			if ( mat is null )
				continue;
			var p = (mat.ResourcePath ?? mat.ResourceName ?? "").ToLowerInvariant();
			if ( p.Contains( contains.ToLowerInvariant() ) )
				return i;
		}
		return -1;
	}
}
