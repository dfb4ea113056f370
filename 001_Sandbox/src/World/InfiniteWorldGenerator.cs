/*
 * Streams a flat, endless ground around a player object. On start, and then at a fixed interval,
 * it turns the player's position into a chunk coordinate, loads every chunk in a rectangle around
 * it and unloads chunks that fall outside. Loading a chunk creates its ground piece and scatters a
 * few larger surface objects, using a random generator seeded from the world seed and the chunk
 * coordinate. After each pass, a ring search over a fine grid around the player places many small
 * noise objects, deciding each grid cell from hashes of its key and marking it processed. Chunks
 * own their spawned objects and the noise cells recorded on them, so unloading a chunk destroys
 * its objects and lets those cells be decided again when it reloads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sandbox;
using Sandbox.Utility;

namespace Sandbox.World;

/// <summary>
/// Стриминг бесконечной плоскости: держит вокруг игрока ровно заданное число чанков
/// в каждую сторону и сразу выгружает всё за пределами этой области.
/// </summary>
public sealed class InfiniteWorldGenerator : Component
{
	[Property, Group( "Игрок" )]
	public GameObject Player { get; set; }

	[Property, Group( "Плоскость" )]
	public GameObject GroundChunkPrefab { get; set; }

	[Property, Group( "Плоскость" )]
	public string GroundTag { get; set; } = "terrain";

	[Property, Group( "Плоскость" )]
	public string GroundModelPath { get; set; } = "models/world/plane.vmdl";

	[Property, Group( "Плоскость" )]
	public string GroundMaterialPath { get; set; } = "materials/terrain/sand/terrain_sand.vmat";

	/// <summary>
	/// World units per chunk side; chunk coordinates, ground placement and the default noise radius
	/// all derive from it.
	/// </summary>
	[Property, Group( "Плоскость" )]
	public float ChunkSize { get; set; } = 1000.0f;

	[Property, Group( "Плоскость" ), DefaultValue( 0.0f )]
	public float GroundHeight { get; set; }

	/// <summary>
	/// The four counts set a rectangle around the player's chunk, and negative values count as
	/// zero. With every count at 4 the window is 9 by 9, or 81 chunks.
	/// </summary>
	[Property, Group( "Стриминг" ), Title( "Чанков спереди (+X)" )]
	public int ChunksFront { get; set; } = 4;

	[Property, Group( "Стриминг" ), Title( "Чанков сзади (-X)" )]
	public int ChunksBack { get; set; } = 4;

	[Property, Group( "Стриминг" ), Title( "Чанков слева (+Y)" )]
	public int ChunksLeft { get; set; } = 4;

	[Property, Group( "Стриминг" ), Title( "Чанков справа (-Y)" )]
	public int ChunksRight { get; set; } = 4;

	[Property, Group( "Стриминг" )]
	public float LoadCheckInterval { get; set; } = 0.2f;

	[Property, Group( "Объекты на поверхности" )]
	public List<SurfaceObjectSpawnEntry> SurfaceObjects { get; set; } = new();

	[Property, Group( "Объекты на поверхности" )]
	public float MinObjectDistance { get; set; } = 200.0f;

	[Property, Group( "Объекты на поверхности" )]
	public int MaxObjectsPerChunk { get; set; } = 6;

	[Property, Group( "Объекты на поверхности" ), Range( 0.0f, 1.0f )]
	public float ObjectSpawnChance { get; set; } = 0.75f;

	[Property, Group( "Объекты на поверхности" )]
	public int ObjectPlacementAttempts { get; set; } = 24;

	[Property, Group( "Объекты на поверхности" ), Title( "Рандомный сид при запуске" )]
	public bool RandomizeWorldSeedOnStart { get; set; }

	[Property, Group( "Объекты на поверхности" ), DefaultValue( 1337 )]
	public int WorldSeed { get; set; } = 1337;

	[Property, Group( "Генерация шумом" )]
	public List<SurfaceObjectSpawnEntry> NoiseSurfaceObjects { get; set; } = new();

	[Property, Group( "Генерация шумом" ), DefaultValue( 0.003f )]
	public float NoiseFrequency { get; set; } = 0.003f;

	[Property, Group( "Генерация шумом" ), DefaultValue( 3 )]
	public int NoiseOctaves { get; set; } = 3;

	[Property, Group( "Генерация шумом" ), Range( 0.0f, 1.0f ), DefaultValue( 0.92f )]
	public float NoiseSpawnChance { get; set; } = 0.92f;

	[Property, Group( "Генерация шумом" ), Title( "Равномерная плотность" ), DefaultValue( true )]
	public bool NoiseUniformDensity { get; set; } = true;

	[Property, Group( "Генерация шумом" ), Title( "Плотность в редких зонах" ), Range( 0.0f, 1.0f ), DefaultValue( 0.2f )]
	public float NoiseGapDensity { get; set; } = 0.2f;

	[Property, Group( "Генерация шумом" ), Title( "Плотность в кучках" ), Range( 0.0f, 2.0f ), DefaultValue( 1.4f )]
	public float NoiseClusterDensity { get; set; } = 1.4f;

	/// <summary>
	/// Spacing of the noise grid in world units. Each grid cell holds at most one noise object, and
	/// zero or less turns noise spawning off.
	/// </summary>
	[Property, Group( "Генерация шумом" ), DefaultValue( 20.0f )]
	public float NoiseSampleStep { get; set; } = 20.0f;

	/// <summary>
	/// Fraction of a cell an object may be shifted off the cell corner; 1 allows up to half a step
	/// in each direction.
	/// </summary>
	[Property, Group( "Генерация шумом" ), Range( 0.0f, 1.0f ), DefaultValue( 0.5f )]
	public float NoisePositionJitter { get; set; } = 0.5f;

	[Property, Group( "Генерация шумом" ), Title( "Дистанция от крупных объектов" ), DefaultValue( 80.0f )]
	public float NoiseLargeObjectClearance { get; set; } = 80.0f;

	[Property, Group( "Генерация шумом" ), DefaultValue( 8.0f )]
	public float NoiseMinObjectDistance { get; set; } = 8.0f;

	/// <summary>
	/// When zero or less, the radius falls back to getMaxLoadDistance.
	/// </summary>
	[Property, Group( "Генерация шумом" ), Title( "Макс. дистанция спавна (0 = без лимита)" ), DefaultValue( 0.0f )]
	public float NoiseMaxSpawnDistance { get; set; }

	[Property, Group( "Генерация шумом" ), DefaultValue( 800 )]
	public int MaxNoiseObjectsPerChunk { get; set; } = 800;

	[Property, Group( "Генерация шумом" ), DefaultValue( 7919 )]
	public int NoiseSeedOffset { get; set; } = 7919;

	/// <summary>
	/// Caps how many noise objects one update may create, so a large fill is spread over several
	/// updates.
	/// </summary>
	[Property, Group( "Генерация шумом" ), Title( "Спавнов за обновление" ), DefaultValue( 192 )]
	public int NoiseSpawnsPerUpdate { get; set; } = 192;

	/// <summary>
	/// Keyed by chunk coordinate; a key is present exactly while that chunk's ground and objects
	/// exist.
	/// </summary>
	private readonly Dictionary<Vector2Int, WorldChunk> loadedChunks = new();
	/// <summary>
	/// Final positions of the larger surface objects in all loaded chunks. They space new surface
	/// objects and act as clearance for noise objects; noise objects are not added here.
	/// </summary>
	private readonly HashSet<Vector3> activeObjectPositions = new();
	/// <summary>
	/// Keys of noise grid cells already settled, whether or not an object was placed, so the ring
	/// search skips them.
	/// </summary>
	private readonly HashSet<long> processedNoiseGridCells = new();
	/// <summary>
	/// Valid entries from NoiseSurfaceObjects, refilled only when found empty.
	/// </summary>
	private readonly List<SurfaceObjectSpawnEntry> cachedNoiseEntries = new();
	/// <summary>
	/// Built lazily by getNoiseField and reset whenever the seed is applied.
	/// </summary>
	private INoiseField noiseField;
	private GameObject chunkRoot;
	private TimeSince timeSinceLoadCheck;

	protected override void OnStart()
	{
		// The seed is applied before the player check, so it is fixed even if no player exists
		// yet. Without a player, the root and the noise cache are set up later from OnUpdate and
		// trySpawnNoiseAroundPlayer.
		applyWorldSeed();

		if ( !ensurePlayer() )
			return;

		ensureChunkRoot();
		rebuildNoiseEntryCache();

		// Assigning zero restarts the timer, so the first OnUpdate pass waits a full
		// LoadCheckInterval after this immediate one.
		timeSinceLoadCheck = 0;
		updateLoadedChunks();
	}

	protected override void OnUpdate()
	{
		// Every LoadCheckInterval seconds the chunks follow the player, once there is one.
		if ( timeSinceLoadCheck < LoadCheckInterval || !ensurePlayer() )
			return;

		// The root is rechecked here because OnStart may have returned before creating it.
		ensureChunkRoot();
		timeSinceLoadCheck = 0;
		updateLoadedChunks();
	}

	protected override void OnDestroy()
	{
		unloadAllChunks();
	}

	private void applyWorldSeed()
	{
		if ( RandomizeWorldSeedOnStart )
			WorldSeed = getRandomWorldSeed();

		// Clearing the cached field makes getNoiseField rebuild it from the current WorldSeed on
		// next use.
		noiseField = null;
	}

	/// <summary>
	/// Combines two draws into one seed value.
	/// </summary>
	private static int getRandomWorldSeed()
	{
		var low = Game.Random.Int( 0, 1000000 );
		var high = Game.Random.Int( 0, 1000000 );

		return low + high * 1000001;
	}

	/// <summary>
	/// Keeps the assigned player while it is valid. Otherwise it adopts the first object tagged
	/// "player" in the scene, and returns false when there is none.
	/// </summary>
	private bool ensurePlayer()
	{
		if ( Player != null && Player.IsValid() )
			return true;

		foreach ( var candidate in Scene.FindAllWithTag( "player" ) )
		{
			Player = candidate;
			return true;
		}

		return false;
	}

	private void ensureChunkRoot()
	{
		if ( chunkRoot != null && chunkRoot.IsValid() )
			return;

		// All ground and spawned objects are parented here, so destroying it in unloadAllChunks
		// removes anything still under it.
		chunkRoot = Scene.CreateObject();
		chunkRoot.Name = "InfiniteWorldChunks";
		chunkRoot.Parent = GameObject;
	}

	private void updateLoadedChunks()
	{
		// worldToChunk floors, so with ChunkSize 1000 a player at x = -250 is in chunk -1, not 0.
		var center = worldToChunk( Player.WorldPosition );

		// Back and Right extend toward negative X and Y; Front and Left extend toward positive.
		var minX = center.x - Math.Max( 0, ChunksBack );
		var maxX = center.x + Math.Max( 0, ChunksFront );
		var minY = center.y - Math.Max( 0, ChunksRight );
		var maxY = center.y + Math.Max( 0, ChunksLeft );

		for ( var x = minX; x <= maxX; x++ )
		{
			for ( var y = minY; y <= maxY; y++ )
			{
				loadChunk( new Vector2Int( x, y ) );
			}
		}

		// Coordinates are collected first because unloadChunk removes entries from loadedChunks,
		// which cannot change while it is being enumerated.
		var toUnload = new List<Vector2Int>();
		foreach ( var pair in loadedChunks )
		{
			var coord = pair.Key;
			if ( coord.x < minX || coord.x > maxX || coord.y < minY || coord.y > maxY )
				toUnload.Add( coord );
		}

		foreach ( var coord in toUnload )
		{
			unloadChunk( coord );
		}

		// Noise runs after the window is final, so it only targets chunks that are loaded.
		trySpawnNoiseAroundPlayer();
	}

	private void unloadAllChunks()
	{
		// Copying the keys lets unloadChunk remove entries during the loop.
		foreach ( var coord in new List<Vector2Int>( loadedChunks.Keys ) )
		{
			unloadChunk( coord );
		}

		if ( chunkRoot != null && chunkRoot.IsValid() )
			chunkRoot.Destroy();
	}

	private void loadChunk( Vector2Int chunkCoord )
	{
		if ( loadedChunks.ContainsKey( chunkCoord ) )
			return;

		var chunk = new WorldChunk( chunkCoord );
		chunk.Ground = createGroundChunk( chunkCoord );
		spawnObjectsOnChunk( chunk );

		// Registration comes last; the early return above means each coordinate is built at most
		// once while loaded.
		loadedChunks.Add( chunkCoord, chunk );
	}

	private void unloadChunk( Vector2Int chunkCoord )
	{
		if ( !loadedChunks.TryGetValue( chunkCoord, out var chunk ) )
			return;

		// Positions are released first, so new objects in neighbouring chunks are no longer held
		// back by objects that are about to go away.
		foreach ( var position in chunk.ObjectPositions )
		{
			activeObjectPositions.Remove( position );
		}

		foreach ( var gameObject in chunk.Objects )
		{
			if ( gameObject != null && gameObject.IsValid() )
				gameObject.Destroy();
		}

		if ( chunk.Ground != null && chunk.Ground.IsValid() )
			chunk.Ground.Destroy();

		// This must run before the Remove below, because clearProcessedNoiseCellsForChunk looks
		// the chunk up in loadedChunks and would find nothing afterwards.
		clearProcessedNoiseCellsForChunk( chunkCoord );
		loadedChunks.Remove( chunkCoord );
	}

	private void clearProcessedNoiseCellsForChunk( Vector2Int chunkCoord )
	{
		// With a non-positive step no cells were ever recorded, since trySpawnNoiseAroundPlayer
		// returns early in that case.
		if ( NoiseSampleStep <= 0.0f )
			return;

		if ( !loadedChunks.TryGetValue( chunkCoord, out var chunk ) )
			return;

		// Cells are recorded on the chunk their jittered position falls in.
		foreach ( var gridKey in chunk.NoiseGridKeys )
		{
			processedNoiseGridCells.Remove( gridKey );
		}
	}

	private GameObject createGroundChunk( Vector2Int chunkCoord )
	{
		GameObject ground;

		if ( GroundChunkPrefab != null && GroundChunkPrefab.IsValid() )
		{
			// A prefab clone is used as it is; only the fallback branch builds its own model,
			// material and static box collider.
			ground = GroundChunkPrefab.Clone( new CloneConfig { Parent = chunkRoot, StartEnabled = true } );
		}
		else
		{
			ground = Scene.CreateObject();
			ground.Parent = chunkRoot;
			ground.Name = $"Ground_{chunkCoord.x}_{chunkCoord.y}";

			var renderer = ground.Components.Create<ModelRenderer>();
			renderer.Model = Model.Load( GroundModelPath );
			renderer.MaterialOverride = Material.Load( GroundMaterialPath );

			var collider = ground.Components.Create<BoxCollider>();
			// The box is 1.008 times the chunk size on each horizontal axis, so 1000 gives a
			// 1008-unit square about 1.12 units thick, centred just below the origin.
			collider.Scale = new Vector3( ChunkSize * 1.008f, ChunkSize * 1.008f, 1.12f );
			collider.Center = new Vector3( 0.0f, 0.0f, -1.73f );
			collider.Static = true;
		}

		// Chunk coordinate times ChunkSize puts the origin at the chunk's minimum corner, e.g.
		// chunk (2, -1) at (2000, -1000, 0).
		ground.WorldPosition = getChunkWorldPosition( chunkCoord );
		ground.Enabled = true;
		applyGroundTag( ground );
		// After placement the whole piece is shifted so the lowest point of its bounds sits at Z
		// 0.
		alignBottomToZ( ground, 0.0f );

		return ground;
	}

	private void applyGroundTag( GameObject ground )
	{
		if ( string.IsNullOrWhiteSpace( GroundTag ) )
			return;

		if ( !ground.Tags.Has( GroundTag ) )
			ground.Tags.Add( GroundTag );
	}

	/// <summary>
	/// Places surface objects by rejection sampling. There are up to ObjectPlacementAttempts tries,
	/// each passing a chance roll, an entry pick, a spacing check and a clone, and the loop ends
	/// once MaxObjectsPerChunk succeed.
	/// </summary>
	private void spawnObjectsOnChunk( WorldChunk chunk )
	{
		if ( SurfaceObjects == null || SurfaceObjects.Count == 0 )
			return;

		if ( MaxObjectsPerChunk <= 0 )
			return;

		// Seeded from WorldSeed and the chunk coordinate. HashCode.Combine is seeded per process
		// in .NET, so a chunk's sequence repeats within one run.
		var random = createChunkRandom( chunk.Coord );
		// Offsets stay within 45% of the chunk size from the centre. With size 1000 that is plus
		// or minus 450, keeping every object at least 50 units inside the chunk's edges.
		var half = ChunkSize * 0.45f;
		var chunkCenter = getChunkWorldCenter( chunk.Coord );
		var spawned = 0;

		for ( var attempt = 0; attempt < ObjectPlacementAttempts && spawned < MaxObjectsPerChunk; attempt++ )
		{
			if ( random.Float( 0.0f, 1.0f ) > ObjectSpawnChance )
				continue;

			var entry = pickRandomSpawnEntry( SurfaceObjects, random );
			if ( entry == null )
				continue;

			var local = new Vector3(
				random.Float( -half, half ),
				random.Float( -half, half ),
				0.0f
			);

			var position = chunkCenter + local;
			position = position.WithZ( 0.0f );

			// Spacing is checked on X and Y against the surface objects of every loaded chunk,
			// including the ones already placed in this chunk.
			if ( !isFarEnoughFromObjects( position, MinObjectDistance, activeObjectPositions ) )
				continue;

			if ( !trySpawnSurfaceObject( entry, position, random, chunk, activeObjectPositions, chunk.ObjectPositions ) )
				continue;

			spawned++;
		}
	}

	/// <summary>
	/// Walks square rings of grid cells outward from the player's cell and decides each unprocessed
	/// cell once. It stops when the spawn budget runs out or the maximum ring is passed.
	/// </summary>
	private void trySpawnNoiseAroundPlayer()
	{
		if ( cachedNoiseEntries.Count == 0 )
			rebuildNoiseEntryCache();

		if ( cachedNoiseEntries.Count == 0 )
			return;

		if ( MaxNoiseObjectsPerChunk <= 0 || NoiseSampleStep <= 0.0f || NoiseSpawnsPerUpdate <= 0 )
			return;

		if ( !ensurePlayer() )
			return;

		var playerPosition = Player.WorldPosition.WithZ( 0.0f );
		// With default settings the fallback radius is (4 + 1) × 1000 = 5000 units.
		var maxSpawnDistance = NoiseMaxSpawnDistance > 0.0f
			? NoiseMaxSpawnDistance
			: getMaxLoadDistance();
		var maxSpawnDistanceSq = maxSpawnDistance * maxSpawnDistance;

		var step = NoiseSampleStep;
		// Jitter is at most half a step times the clamped fraction; step 20 with jitter 0.5 gives
		// up to 5 units each way.
		var jitterRange = step * Math.Clamp( NoisePositionJitter, 0.0f, 1.0f ) * 0.5f;

		var centerX = (int)MathF.Floor( playerPosition.x / step );
		var centerY = (int)MathF.Floor( playerPosition.y / step );
		// Rings reach the radius in grid steps, at least one; 5000 / 20 gives 250 rings.
		var maxRing = Math.Max( 1, (int)MathF.Ceiling( maxSpawnDistance / step ) );
		var spawnBudget = NoiseSpawnsPerUpdate;
		var uniformDensity = NoiseUniformDensity;

		for ( var ring = 0; ring <= maxRing && spawnBudget > 0; ring++ )
		{
			for ( var dx = -ring; dx <= ring && spawnBudget > 0; dx++ )
			{
				for ( var dy = -ring; dy <= ring && spawnBudget > 0; dy++ )
				{
					// Ring 0 is the player's cell alone. Larger rings keep only cells whose
					// Chebyshev distance equals the ring, so ring 1 keeps 8 of its 9 loop
					// positions.
					if ( ring > 0 && Math.Max( Math.Abs( dx ), Math.Abs( dy ) ) != ring )
						continue;

					var cellX = (centerX + dx) * step;
					var cellY = (centerY + dy) * step;
					// Dividing the cell corner back by step recovers the integer cell index, so
					// the key names the cell regardless of jitter.
					var gridKey = getNoiseGridKey( cellX, cellY, step );

					if ( processedNoiseGridCells.Contains( gridKey ) )
						continue;

					// Distinct salts give separate values from one key, so a cell's jitter,
					// chance, entry, scale and yaw are all fixed by its key.
					var jitterX = hashToSignedUnit( gridKey, 11 ) * jitterRange;
					var jitterY = hashToSignedUnit( gridKey, 23 ) * jitterRange;
					var spawnPosition = new Vector3(
						cellX + jitterX,
						cellY + jitterY,
						0.0f
					);

					// Cells beyond the radius or in unloaded chunks stay unmarked, so they are
					// tried again as the player moves.
					if ( spawnPosition.DistanceSquared( playerPosition ) > maxSpawnDistanceSq )
						continue;

					var chunkCoord = worldToChunk( spawnPosition );
					if ( !loadedChunks.TryGetValue( chunkCoord, out var chunk ) )
						continue;

					// Cells refused for capacity, chance or clearance are marked on their chunk so
					// they are not re-rolled each update. They reopen only when that chunk
					// unloads.
					if ( chunk.NoiseObjectCount >= MaxNoiseObjectsPerChunk )
					{
						processedNoiseGridCells.Add( gridKey );
						chunk.NoiseGridKeys.Add( gridKey );
						continue;
					}

					// Uniform mode uses NoiseSpawnChance everywhere. Otherwise the noise sample at
					// the cell corner scales it through getNoiseSpawnProbability.
					var chance = uniformDensity
						? NoiseSpawnChance
						: getNoiseSpawnProbability( getNoiseField().Sample( cellX, cellY ) );

					if ( hashToUnit( gridKey, 37 ) > chance )
					{
						processedNoiseGridCells.Add( gridKey );
						chunk.NoiseGridKeys.Add( gridKey );
						continue;
					}

					if ( !isFarEnoughFromLargeObjects( spawnPosition ) )
					{
						processedNoiseGridCells.Add( gridKey );
						chunk.NoiseGridKeys.Add( gridKey );
						continue;
					}

					var entryIndex = pickCachedEntryIndex( gridKey, cachedNoiseEntries.Count );
					var spawnEntry = cachedNoiseEntries[entryIndex];
					var scale = getDeterministicScale( spawnEntry, gridKey );
					var yaw = spawnEntry.RandomRotateY ? hashToUnit( gridKey, 53 ) * 360.0f : 0.0f;

					// A failed clone leaves the cell unmarked and spends no budget, so it is
					// retried on the next update.
					if ( !trySpawnNoiseObject( spawnEntry, spawnPosition, scale, yaw, chunk ) )
						continue;

					processedNoiseGridCells.Add( gridKey );
					chunk.NoiseGridKeys.Add( gridKey );
					chunk.NoiseObjectCount++;
					spawnBudget--;
				}
			}
		}
	}

	/// <summary>
	/// Takes scale and yaw precomputed from the cell hash. The object is recorded only in the
	/// chunk's own lists, never in activeObjectPositions.
	/// </summary>
	private bool trySpawnNoiseObject( SurfaceObjectSpawnEntry spawnEntry, Vector3 spawnPosition, float scale, float yaw, WorldChunk chunk )
	{
		var gameObject = spawnEntry.Prefab.Clone( new CloneConfig { Parent = chunkRoot, StartEnabled = true } );
		if ( gameObject == null || !gameObject.IsValid() )
			return false;

		// Scale is set before alignment so the bounds are measured at the final size.
		gameObject.WorldScale = new Vector3( scale, scale, scale );
		gameObject.WorldPosition = spawnPosition.WithZ( 0.0f );
		gameObject.Enabled = true;

		if ( spawnEntry.AlignBottomToZeroZ )
			alignBottomToZ( gameObject, 0.0f );

		applySpawnLowerZ( gameObject, spawnEntry.SpawnLowerZ, scale );

		if ( spawnEntry.RandomRotateY )
		{
			gameObject.WorldRotation = Rotation.From( new Angles( 0.0f, yaw, 0.0f ) );
		}

		chunk.Objects.Add( gameObject );
		chunk.NoiseObjectPositions.Add( gameObject.WorldPosition );

		return true;
	}

	/// <summary>
	/// Keeps entries that are non-null and report themselves valid, in list order;
	/// pickCachedEntryIndex indexes into this order.
	/// </summary>
	private void rebuildNoiseEntryCache()
	{
		cachedNoiseEntries.Clear();
		if ( NoiseSurfaceObjects == null )
			return;

		foreach ( var entry in NoiseSurfaceObjects )
		{
			if ( entry == null || !entry.IsValid() )
				continue;

			cachedNoiseEntries.Add( entry );
		}
	}

	/// <summary>
	/// Noise objects must stay NoiseLargeObjectClearance away from every surface object, measured
	/// on X and Y only. A negative clearance acts as zero.
	/// </summary>
	private bool isFarEnoughFromLargeObjects( Vector3 position )
	{
		if ( activeObjectPositions.Count == 0 )
			return true;

		var minDistance = MathF.Max( 0.0f, NoiseLargeObjectClearance );
		var minDistanceSq = minDistance * minDistance;

		foreach ( var objectPosition in activeObjectPositions )
		{
			var dx = objectPosition.x - position.x;
			var dy = objectPosition.y - position.y;
			if ( dx * dx + dy * dy < minDistanceSq )
				return false;
		}

		return true;
	}

	private bool trySpawnSurfaceObject(
		SurfaceObjectSpawnEntry spawnEntry,
		Vector3 spawnPosition,
		Random random,
		WorldChunk chunk,
		HashSet<Vector3> trackedPositions,
		List<Vector3> chunkPositions )
	{

		var gameObject = spawnEntry.Prefab.Clone( new CloneConfig { Parent = chunkRoot, StartEnabled = true } );
		if ( gameObject == null || !gameObject.IsValid() )
			return false;

		var scale = getRandomScale( spawnEntry, random );
		gameObject.WorldScale = new Vector3( scale, scale, scale );
		gameObject.WorldPosition = spawnPosition.WithZ( 0.0f );
		gameObject.Enabled = true;

		if ( spawnEntry.AlignBottomToZeroZ )
			alignBottomToZ( gameObject, 0.0f );

		applySpawnLowerZ( gameObject, spawnEntry.SpawnLowerZ, scale );

		if ( spawnEntry.RandomRotateY )
		{
			gameObject.WorldRotation = Rotation.From( new Angles( 0.0f, random.Float( 0.0f, 360.0f ), 0.0f ) );
		}

		// Read after alignment and lowering, so the tracked point carries the adjusted Z; spacing
		// checks use only X and Y.
		var finalPosition = gameObject.WorldPosition;
		chunk.Objects.Add( gameObject );
		chunkPositions.Add( finalPosition );
		trackedPositions.Add( finalPosition );

		return true;
	}

	/// <summary>
	/// Created on first use from WorldSeed plus NoiseSeedOffset with the configured frequency and
	/// octaves. It stays until applyWorldSeed clears it.
	/// </summary>
	private INoiseField getNoiseField()
	{
		if ( noiseField == null )
		{
			noiseField = Noise.SimplexField(
				new Noise.FractalParameters(
					WorldSeed + NoiseSeedOffset,
					NoiseFrequency,
					NoiseOctaves,
					0.5f,
					2.0f
				)
			);
		}

		return noiseField;
	}

	/// <summary>
	/// Interpolates a multiplier from the smaller to the larger density by the noise value, then
	/// scales the chance and clamps it to 0..1. Densities 0.2 and 1.4 with noise 0.5 and chance
	/// 0.92 give (0.2 + 1.2 × 0.5) × 0.92 = 0.736.
	/// </summary>
	private float getNoiseSpawnProbability( float noiseValue )
	{
		var minDensity = MathF.Min( NoiseGapDensity, NoiseClusterDensity );
		var maxDensity = MathF.Max( NoiseGapDensity, NoiseClusterDensity );
		var densityMultiplier = minDensity + (maxDensity - minDensity) * noiseValue;
		return Math.Clamp( NoiseSpawnChance * densityMultiplier, 0.0f, 1.0f );
	}

	/// <summary>
	/// Filters out invalid entries on every call and picks one from the rest with the given
	/// generator. Returns null when none are valid.
	/// </summary>
	private SurfaceObjectSpawnEntry pickRandomSpawnEntry( List<SurfaceObjectSpawnEntry> entries, Random random )
	{
		var valid = new List<SurfaceObjectSpawnEntry>();
		foreach ( var entry in entries )
		{
			if ( entry != null && entry.IsValid() )
				valid.Add( entry );
		}

		if ( valid.Count == 0 )
			return null;

		return valid[random.Int( 0, valid.Count - 1 )];
	}

	/// <summary>
	/// Min and max are ordered first, so swapped settings still give a value between them.
	/// </summary>
	private float getRandomScale( SurfaceObjectSpawnEntry spawnEntry, Random random )
	{
		var min = MathF.Min( spawnEntry.MinScale, spawnEntry.MaxScale );
		var max = MathF.Max( spawnEntry.MinScale, spawnEntry.MaxScale );
		return random.Float( min, max );
	}

	/// <summary>
	/// Sinks the object by SpawnLowerZ scaled with the object, so 5 at scale 1.2 lowers it 6 units;
	/// zero or negative leaves it in place.
	/// </summary>
	private void applySpawnLowerZ( GameObject gameObject, float spawnLowerZ, float scale )
	{
		if ( gameObject == null || !gameObject.IsValid() )
			return;

		if ( spawnLowerZ <= 0.0f )
			return;

		var loweredDistance = spawnLowerZ * scale;
		gameObject.WorldPosition = gameObject.WorldPosition.WithZ( gameObject.WorldPosition.z - loweredDistance );
	}

	/// <summary>
	/// Moves the object vertically so the lowest Z of its bounds equals targetZ. A bounds minimum
	/// of -3 lifts it by 3, and offsets under 0.001 are ignored.
	/// </summary>
	private void alignBottomToZ( GameObject gameObject, float targetZ )
	{
		if ( gameObject == null || !gameObject.IsValid() )
			return;

		var bounds = gameObject.GetBounds();
		var offsetZ = targetZ - bounds.Mins.z;
		if ( MathF.Abs( offsetZ ) < 0.001f )
			return;

		gameObject.WorldPosition = gameObject.WorldPosition.WithZ( gameObject.WorldPosition.z + offsetZ );
	}

	/// <summary>
	/// Returns false as soon as any point lies closer than minDistance on the horizontal plane; an
	/// empty set always passes.
	/// </summary>
	private bool isFarEnoughFromObjects( Vector3 position, float minDistance, HashSet<Vector3> positions )
	{
		var minDistanceSq = minDistance * minDistance;
		foreach ( var objectPosition in positions )
		{
			var dx = objectPosition.x - position.x;
			var dy = objectPosition.y - position.y;
			if ( dx * dx + dy * dy < minDistanceSq )
				return false;
		}

		return true;
	}

	/// <summary>
	/// Takes the largest of the four chunk counts plus one, times ChunkSize, so the radius reaches
	/// past the farthest loaded row.
	/// </summary>
	private float getMaxLoadDistance()
	{
		var maxChunks = Math.Max( Math.Max( ChunksFront, ChunksBack ), Math.Max( ChunksLeft, ChunksRight ) );
		return (Math.Max( 0, maxChunks ) + 1) * ChunkSize;
	}

	private Vector2Int worldToChunk( Vector3 worldPosition )
	{
		return new Vector2Int(
			(int)MathF.Floor( worldPosition.x / ChunkSize ),
			(int)MathF.Floor( worldPosition.y / ChunkSize )
		);
	}

	private Vector3 getChunkWorldPosition( Vector2Int chunkCoord )
	{
		return new Vector3(
			chunkCoord.x * ChunkSize,
			chunkCoord.y * ChunkSize,
			0.0f
		);
	}

	/// <summary>
	/// Unlike getChunkWorldPosition, this returns the chunk's middle, e.g. chunk (2, -1) at (2500,
	/// -500, 0) with size 1000.
	/// </summary>
	private Vector3 getChunkWorldCenter( Vector2Int chunkCoord )
	{
		return new Vector3(
			(chunkCoord.x + 0.5f) * ChunkSize,
			(chunkCoord.y + 0.5f) * ChunkSize,
			0.0f
		);
	}

	/// <summary>
	/// Hash salt 71 gives a stable point between min and max, so a cell that respawns after its
	/// chunk reloads gets the same scale within one run.
	/// </summary>
	private float getDeterministicScale( SurfaceObjectSpawnEntry spawnEntry, long gridKey )
	{
		var min = MathF.Min( spawnEntry.MinScale, spawnEntry.MaxScale );
		var max = MathF.Max( spawnEntry.MinScale, spawnEntry.MaxScale );
		return min + (max - min) * hashToUnit( gridKey, 71 );
	}

	/// <summary>
	/// Maps a unit hash to an index. The Min covers a hash of exactly 1, which would give
	/// entryCount: 3 entries and 1.0 clamp to index 2.
	/// </summary>
	private static int pickCachedEntryIndex( long gridKey, int entryCount )
	{
		if ( entryCount <= 1 )
			return 0;

		return Math.Min( entryCount - 1, (int)(hashToUnit( gridKey, 89 ) * entryCount) );
	}

	/// <summary>
	/// Masking the sign bit leaves 0..int.MaxValue, so the division gives a float in 0..1.
	/// </summary>
	private static float hashToUnit( long gridKey, int salt )
	{
		return (HashCode.Combine( gridKey, salt ) & int.MaxValue) / (float)int.MaxValue;
	}

	/// <summary>
	/// Maps the unit range onto -1..1.
	/// </summary>
	private static float hashToSignedUnit( long gridKey, int salt )
	{
		return hashToUnit( gridKey, salt ) * 2.0f - 1.0f;
	}

	private Random createChunkRandom( Vector2Int chunkCoord )
	{
		return new Random( HashCode.Combine( WorldSeed, chunkCoord.x, chunkCoord.y ) );
	}

	/// <summary>
	/// Packs the floored cell X into the high 32 bits and Y, read as unsigned, into the low 32
	/// bits. Cell (3, -1) becomes 3 shifted left 32 with all low bits set.
	/// </summary>
	private static long getNoiseGridKey( float worldX, float worldY, float sampleStep )
	{
		var gridX = (int)MathF.Floor( worldX / sampleStep );
		var gridY = (int)MathF.Floor( worldY / sampleStep );
		return ((long)gridX << 32) ^ (uint)gridY;
	}

	/// <summary>
	/// Per-chunk bookkeeping: the ground piece, every spawned object, surface and noise object
	/// positions, the noise cells recorded on the chunk and its noise object count checked against
	/// MaxNoiseObjectsPerChunk.
	/// </summary>
	private sealed class WorldChunk
	{
		public WorldChunk( Vector2Int coord )
		{
			Coord = coord;
		}

		public Vector2Int Coord { get; }
		public GameObject Ground { get; set; }
		public List<GameObject> Objects { get; } = new();
		/// <summary>
		/// This chunk's share of activeObjectPositions, so unloadChunk removes exactly these.
		/// </summary>
		public List<Vector3> ObjectPositions { get; } = new();
		public List<Vector3> NoiseObjectPositions { get; } = new();
		/// <summary>
		/// Cells to drop from processedNoiseGridCells when the chunk unloads.
		/// </summary>
		public List<long> NoiseGridKeys { get; } = new();
		public int NoiseObjectCount { get; set; }
	}
}
