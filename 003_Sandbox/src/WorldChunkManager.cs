/*
 * Streams procedurally placed vegetation and creature chunks around players, and runs only on the
 * host or offline. Each fixed update advances two timers: every TickInterval,
 * RefreshStreamingState works out which chunks players need, unloads distant ones, rebuilds a
 * distance-sorted spawn queue and hides containers outside RenderRadius. On each fixed tick, at
 * most one queued chunk is dequeued and built by SpawnChunk, within a per-second budget.
 * SpawnChunk seeds a Random from WorldSeed and the chunk coordinates, then ray-casts candidate
 * points onto the ground. It rejects points that are too close to other trees, on other chunks or
 * near excluded tags, and network-spawns the accepted prefab clones under a per-chunk container.
 * All chunk state lives in _activeChunks, keyed by a packed 64-bit coordinate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sandbox;

/// <summary>
///     Gère le streaming de la végétation procédurale autour des joueurs.
///     Fonctionne uniquement sur le host/offline (les objets spawned réseau sont répliqués sur les clients).
/// </summary>
[Title("World — Chunk Manager")]
[Description("Gère le streaming de la végétation procédurale autour des joueurs. Fonctionne uniquement sur le host/offline (les objets spawned réseau sont répliqués sur les clients).")]
public sealed class WorldChunkManager : Component, Component.IFixedUpdateSubscriber
{
    /// <summary>
    /// Synced from the host, so every machine sees the same seed; it is XOR-combined with chunk
    /// coordinates to seed each chunk's Random.
    /// </summary>
    [Sync( SyncFlags.FromHost ), DefaultValue(42), Description( "Seed déterministe partagé par le host." )] public int WorldSeed { get; set; } = 42;

    [Property, Range(128f, 4096f), DefaultValue(512f), Description( "Taille d'un chunk en unités de jeu." )]
    public float ChunkSize { get; set; } = 512f;

    [Property, Range(512f, 8192f), DefaultValue(2048f), Description( "Rayon de chargement autour du joueur (unités)." )]
    public float LoadRadius { get; set; } = 2048f;

    /// <summary>
    /// Chunks lying between LoadRadius and this radius are neither requested nor destroyed, which
    /// stops a chunk near the load boundary from being rebuilt every tick as a player moves back
    /// and forth.
    /// </summary>
    [Property, Range(512f, 16384f), DefaultValue(3072f), Description( "Rayon de déchargement (doit être &gt; LoadRadius)." )]
    public float UnloadRadius { get; set; } = 3072f;

    [Property, Range(0.05f, 1f), DefaultValue(0.25f), Description( "Délai entre deux recalculs de la zone à charger et de la file de spawn." )]
    public float TickInterval { get; set; } = 0.25f;

    /// <summary>
    /// The real cap is also one chunk per fixed update, so a fixed rate below this value lowers the
    /// effective rate.
    /// </summary>
    [Property, Range(1, 8), DefaultValue(4), Description( "Nombre maximum de chunks réellement spawnés par seconde réelle (spread sur plusieurs ticks physique)." )]
    public int MaxChunksPerSecond { get; set; } = 4;

    [Property, Range(512f, 8192f), DefaultValue(1800f), Description( "Rayon d'activation des conteneurs de chunk (≤ LoadRadius : masquer sans détruire)." )]
    public float RenderRadius { get; set; } = 1800f;

    [Property, Description( "Référence au composant BiomeMapConfig (même GO ou à assigner manuellement). Si null, cherche dans la scène." )]
    public BiomeMapConfig BiomeConfig { get; set; }

    [Property, Description( "Profils de végétation, un par biome. Si aucun profil ne correspond au biome samplé, aucune végétation n'est générée." )]
    public List<BiomeVegetationProfile> Profiles { get; set; } = new();

    [Property, DefaultValue( 5_000f ), Description( "Hauteur depuis laquelle tirer le raycast sol (au-dessus du monde)." )]
    public float RaycastStartHeight { get; set; } = 5_000f;

    [Property, DefaultValue( 15_000f ), Description( "Distance max du raycast sol." )]
    public float RaycastMaxDistance { get; set; } = 15_000f;

    [Property, Description( "Tags ignorés par le raycast sol (éviter de placer sur de la végétation)." )]
    public List<string> GroundIgnoreTags { get; set; } = new() { "clutter_painted", "vegetation", "trigger", "npc" };

    [Property, Range(0f, 2_000f), DefaultValue( 110f ), Description( "Distance minimale entre deux arbres (tous chunks + collision tag <code>vegetation</code>). Plus bas = plus dense ; les arbres du prefab doivent avoir le tag <code>vegetation</code>." )]
    public float MinTreeSpacing { get; set; } = 110f;

    /// <summary>
    /// Each attempt is one full pass over every profile entry, so the budget counts passes rather
    /// than individual placements.
    /// </summary>
    [Property, Range(5, 200), DefaultValue(40), Description( "Multiplicateur : tentatives max = densité × cette valeur (pour compenser les rejets d'espacement)." )]
    public int PlacementTriesPerTree { get; set; } = 40;

    [Property, Description( "Tags des objets autour desquels la végétation ne doit pas spawner (ex. <code>rail</code>). Il faut avoir le tag correspondant sur les GameObjects rails dans la scène." )]
    public List<string> ExclusionTags { get; set; } = new() { "rail" };

    [Property, Range(0f, 5000f), DefaultValue( 300f ), Description( "Rayon d'exclusion autour des objets exclus (unités). ~3 m par défaut." )]
    public float ExclusionRadius { get; set; } = 300f;

    /// <summary>
    /// Active chunks keyed by ChunkKey; a chunk counts as loaded as soon as an entry exists here,
    /// even one with no objects.
    /// </summary>
    private readonly Dictionary<long, ChunkInstance> _activeChunks = new();
    /// <summary>
    /// Rebuilt from scratch on every refresh, so coordinates that are no longer wanted drop out
    /// without explicit removal.
    /// </summary>
    private readonly Queue<(int cx, int cy)> _spawnQueue = new();
    /// <summary>
    /// Keeps the remainder after subtracting TickInterval, so refresh timing does not drift; at
    /// most one refresh happens per fixed update even after a long frame.
    /// </summary>
    private float _tickAccumulator;
    private float _secondAccumulator;
    /// <summary>
    /// Reset to zero each time _secondAccumulator passes one second.
    /// </summary>
    private int _chunksSpawnedThisSecond;

    /// <summary>
    /// Bookkeeping for one loaded chunk; only the host holds these references.
    /// </summary>
    private sealed class ChunkInstance
    {
        public int ChunkX;
        public int ChunkY;
        /// <summary>
        /// Parent of every spawned clone, and the object that is enabled or disabled by render
        /// culling.
        /// </summary>
        public GameObject Container;
        /// <summary>
        /// Kept so DestroyChunkObjects can destroy each clone individually before the container.
        /// </summary>
        public List<GameObject> Objects;

        /// <summary>XY monde des arbres déjà posés dans ce chunk (espacement mémoire, fiable hors-ligne).</summary>
        public List<Vector2> PlacedXY;
    }

    /// <summary>
    /// Looked up once in OnStart and may stay null, in which case chunks get vegetation only.
    /// </summary>
    private WorldCreatureManager _creatureManager;

    protected override void OnStart()
    {
        // An explicitly assigned config takes priority; otherwise the first BiomeMapConfig in the
        // scene is used. If none is found, SpawnChunk falls back to Plains.
        if ( BiomeConfig == null )
            BiomeConfig = Scene.GetAllComponents<BiomeMapConfig>().FirstOrDefault();

        if ( BiomeConfig == null )
            Log.Warning( "[ChunkMgr] BiomeMapConfig introuvable — aucun biome ne sera samplé." );

        _creatureManager = Scene.GetAllComponents<WorldCreatureManager>().FirstOrDefault();
    }

    protected override void OnDestroy()
    {
        // Tears down every loaded chunk, so nothing spawned by this manager outlives it.
        foreach ( var chunk in _activeChunks.Values )
            DestroyChunkObjects( chunk );

        _activeChunks.Clear();
        base.OnDestroy();
    }

    protected override void OnFixedUpdate()
    {
        // Clients never stream; they receive the host's network-spawned clones.
        if ( !GameNetworkAuthority.IsOfflineOrHost ) return;

        var dt = Time.Delta;

        _secondAccumulator += dt;
        if ( _secondAccumulator >= 1f )
        {
            _secondAccumulator -= 1f;
            // Opens a fresh per-second spawn budget.
            _chunksSpawnedThisSecond = 0;
        }

        _tickAccumulator += dt;
        if ( _tickAccumulator >= TickInterval )
        {
            _tickAccumulator -= TickInterval;
            RefreshStreamingState();
        }

        // Spawn spread : on place au plus un chunk par tick, tant que `_chunksSpawnedThisSecond` l'autorise.
        // Ça étale le coût réseau (N GameObject.Clone() + NetworkSpawn) sur le temps réel.
        if ( _spawnQueue.Count > 0 && _chunksSpawnedThisSecond < MaxChunksPerSecond )
        {
            var (cx, cy) = _spawnQueue.Dequeue();
            var key = ChunkKey( cx, cy );
            // Skips a coordinate that became active after it was queued; this consumes the dequeue
            // but not the per-second budget.
            if ( !_activeChunks.ContainsKey( key ) )
            {
                SpawnChunk( cx, cy );
                _chunksSpawnedThisSecond++;
                // A new container starts enabled, so culling is reapplied at once to hide it if it
                // lies beyond RenderRadius.
                ApplyRenderRadiusToAllActiveChunks();
            }
        }
    }

    /// <summary>
    ///     Calcule les chunks désirés, décharge les trop loins, construit la file de spawn priorisée,
    ///     applique le culling rendu (<see cref="RenderRadius" />). Ne spawn pas synchrone.
    /// </summary>
    private void RefreshStreamingState()
    {
        var players = CollectPlayerPositions();
        // With no players, nothing is unloaded and the old queue is kept, so spawning continues
        // from it.
        if ( players.Count == 0 ) return;

        var loadSq    = LoadRadius * LoadRadius;
        var unloadSq  = UnloadRadius * UnloadRadius;
        var renderSq  = RenderRadius * RenderRadius;

        var wantedKeys = new HashSet<long>();

        foreach ( var p in players )
        {
            // Floor-based bounds of the square around the player; for example, x=1000, LoadRadius
            // 2048 and ChunkSize 512 give chunk columns -3 through 5, which are then trimmed to a
            // circle by chunk-centre distance.
            var minCx = WorldToChunkCoord( p.x - LoadRadius );
            var maxCx = WorldToChunkCoord( p.x + LoadRadius );
            var minCy = WorldToChunkCoord( p.y - LoadRadius );
            var maxCy = WorldToChunkCoord( p.y + LoadRadius );

            for ( var cx = minCx; cx <= maxCx; cx++ )
            for ( var cy = minCy; cy <= maxCy; cy++ )
            {
                var center = ChunkCenter( cx, cy );
                var dist = (center - new Vector2( p.x, p.y )).LengthSquared;
                // Distances are compared squared to avoid square roots; a chunk is wanted only if
                // its centre, not any corner, is within LoadRadius.
                if ( dist > loadSq ) continue;
                wantedKeys.Add( ChunkKey( cx, cy ) );
            }
        }

        // File de spawn priorisée par distance au joueur le plus proche.
        _spawnQueue.Clear();
        var toSpawn = new List<(int cx, int cy, float dSq)>();
        foreach ( var key in wantedKeys )
        {
            // Only chunks that are not yet loaded are queued; wantedKeys is a set, so each
            // coordinate appears at most once even when player areas overlap.
            if ( _activeChunks.ContainsKey( key ) ) continue;
            ChunkKeyToCoords( key, out var cx, out var cy );
            var dSq = MinSqDistToPlayers( ChunkCenter( cx, cy ), players );
            toSpawn.Add( (cx, cy, dSq) );
        }
        // Nearest chunks come first, so the ground under players fills in before the outskirts.
        toSpawn.Sort( (a, b) => a.dSq.CompareTo( b.dSq ) );
        foreach ( var (cx, cy, _) in toSpawn )
            _spawnQueue.Enqueue( (cx, cy) );

        // Unload : chunks dont aucun joueur n'est dans UnloadRadius.
        var toDespawn = new List<long>();
        foreach ( var kvp in _activeChunks )
        {
            // A chunk that any player still wants is never unloaded, whatever the UnloadRadius
            // value.
            if ( wantedKeys.Contains( kvp.Key ) ) continue;
            ChunkKeyToCoords( kvp.Key, out var cx, out var cy );
            var center = ChunkCenter( cx, cy );
            // With the defaults, a centre 2500 units from the nearest player is kept and one 3100
            // away is destroyed.
            if ( AnyPlayerWithinSq( center, players, unloadSq ) ) continue;
            toDespawn.Add( kvp.Key );
        }

        // Removal happens in a second loop because DespawnChunk modifies _activeChunks, which
        // cannot change while it is being enumerated.
        foreach ( var key in toDespawn )
            DespawnChunk( key );

        ApplyRenderRadiusToAllActiveChunks( players, renderSq );
    }

    /// <summary>
    ///     Désactive les conteneurs hors <see cref="RenderRadius" /> (sans toucher aux chunks sans conteneur).
    /// </summary>
    private void ApplyRenderRadiusToAllActiveChunks()
    {
        // Used after a single spawn, outside the refresh cycle, so player positions are collected
        // again here.
        var players = CollectPlayerPositions();
        if ( players.Count == 0 ) return;
        ApplyRenderRadiusToAllActiveChunks( players, RenderRadius * RenderRadius );
    }

    private void ApplyRenderRadiusToAllActiveChunks( List<Vector3> playerPositions, float renderRadiusSq )
    {
        foreach ( var kvp in _activeChunks )
        {
            ChunkKeyToCoords( kvp.Key, out var cx, out var cy );
            var center = ChunkCenter( cx, cy );
            // Visibility uses the nearest player's distance to the chunk centre, in the XY plane
            // only.
            var visible = MinSqDistToPlayers( center, playerPositions ) <= renderRadiusSq;
            var cont = kvp.Value.Container;
            // Only the container's Enabled flag changes; the chunk stays in _activeChunks and its
            // objects stay alive.
            if ( cont != null && cont.IsValid )
                cont.Enabled = visible;
        }
    }

    private static float MinSqDistToPlayers( Vector2 chunkCenter, List<Vector3> players )
    {
        // Returns float.MaxValue for an empty list, which then fails every radius comparison.
        var best = float.MaxValue;
        foreach ( var p in players )
        {
            var d = (chunkCenter - new Vector2( p.x, p.y )).LengthSquared;
            if ( d < best ) best = d;
        }
        return best;
    }

    private static bool AnyPlayerWithinSq( Vector2 chunkCenter, List<Vector3> players, float maxSq )
    {
        foreach ( var p in players )
        {
            if ( (chunkCenter - new Vector2( p.x, p.y )).LengthSquared <= maxSq )
                return true;
        }
        return false;
    }

    private void SpawnChunk( int chunkX, int chunkY )
    {
        var center = ChunkCenter( chunkX, chunkY );
        var samplePos = new Vector3( center.x, center.y, 0f );

        // The biome is sampled once at the chunk centre to pick the profile; individual placements
        // are checked again at their own ground point.
        var biome = BiomeConfig?.IsValid == true
            ? BiomeConfig.SampleAt( samplePos )
            : BiomeType.Plains;

        var profile = FindProfile( biome );
        var container = new GameObject( true, $"Chunk_{chunkX}_{chunkY}" );

        // Chunks without usable vegetation are still registered, with empty lists, so they are not
        // queued again on every refresh; creatures are still spawned for them.
        if ( profile == null || profile.DensityPerChunk <= 0 || profile.Entries == null || profile.Entries.Count == 0 )
        {
            _creatureManager?.SpawnCreatureChunk( chunkX, chunkY, container, ChunkSize, WorldSeed );
            _activeChunks[ChunkKey( chunkX, chunkY )] = new ChunkInstance
            {
                ChunkX = chunkX, ChunkY = chunkY, Container = container,
                Objects = new List<GameObject>(), PlacedXY = new List<Vector2>()
            };
            return;
        }

        // Graine stable d'une partie à l'autre (HashCode.Combine change à chaque lancement du processus).
        var rng = new Random( WorldSeed ^ (chunkX * 73856093) ^ (chunkY * 19349663) );
        var spawned = new List<GameObject>();
        var placed = new List<Vector2>();

        var target = profile.DensityPerChunk;
        // For example, a density of 10 with 40 tries allows up to 400 passes; Math.Max keeps at
        // least one pass per tree if the multiplier is ever 0.
        var maxAttempts = Math.Max( target * PlacementTriesPerTree, target );
        var attempts = 0;

        while ( spawned.Count < target && attempts < maxAttempts )
        {
            attempts++;
            foreach ( var entry in profile.Entries )
            {
            if ( spawned.Count >= target ) break;
            if ( entry == null || string.IsNullOrWhiteSpace( entry.PrefabPath ) || entry.SpawnChancePercent <= 0f ) continue;
            // Independent roll per entry on each pass: a 25 percent entry passes when the draw
            // times 100 is below 25.
            if ( (float)rng.NextDouble() * 100f >= entry.SpawnChancePercent ) continue;

            if ( !ResourceLibrary.TryGet<PrefabFile>( entry.PrefabPath, out var prefabFile ) || prefabFile == null )
            {
                Log.Warning( $"[ChunkMgr] Prefab introuvable : {entry.PrefabPath}" );
                continue;
            }

            var prefabScene = SceneUtility.GetPrefabScene( prefabFile );
            if ( prefabScene == null ) continue;

            // Random offset within half a chunk on each side of the centre; z is the absolute
            // height the ground ray starts from.
            var localOffset = new Vector3(
                (float)(rng.NextDouble() - 0.5) * ChunkSize,
                (float)(rng.NextDouble() - 0.5) * ChunkSize,
                RaycastStartHeight
            );

            var worldSpawnPos = new Vector3(
                center.x + localOffset.x,
                center.y + localOffset.y,
                localOffset.z
            );

            if ( !TryFindGround( worldSpawnPos, out var groundPos ) )
                continue;

            // Points that fall inside a different biome than the chosen profile are discarded, so
            // vegetation stops at biome borders rather than chunk borders.
            if ( BiomeConfig != null && BiomeConfig.IsValid && BiomeConfig.SampleAt( groundPos ) != profile.Biome )
                continue;

            var groundXY = new Vector2( groundPos.x, groundPos.y );
            // Three spacing checks run from cheapest to most expensive: this chunk's list, other
            // loaded chunks' lists, then a physics sweep for tagged colliders.
            if ( MinTreeSpacing > 0f
                 && (IsTooClose( groundXY, placed, MinTreeSpacing )
                     || IsTooCloseToOtherChunks( groundXY, MinTreeSpacing )
                     || HasNearbyVegetationCollider( groundPos )) )
                continue;

            if ( IsNearExcludedObject( groundPos ) ) continue;

            groundPos.z += entry.VerticalOffset;

            // Linear interpolation between MinScale and MaxScale; with 0.8, 1.2 and a draw of 0.5,
            // the scale is 1.0.
            var scale = (float)(rng.NextDouble() * (entry.MaxScale - entry.MinScale) + entry.MinScale);
            var rotation = entry.RandomYawRotation
                ? Rotation.FromYaw( (float)(rng.NextDouble() * 360.0) )
                : Rotation.Identity;

            var clone = ((GameObject)prefabScene).Clone( groundPos, rotation );
            if ( clone == null || !clone.IsValid ) continue;

            // Avant NetworkSpawn : GameObject.OnAwake pour WorldPickup n'a pas encore tourné.
            clone.Components.Get<WorldPickup>( false )?.HostApplyDefaultResourceBeforeNetworkSpawn();

            // Multiplies the prefab's own scale instead of replacing it.
            clone.LocalScale *= scale;
            clone.Parent = container;
            // Parenting happens before NetworkSpawn, so the clone is spawned under its container.
            clone.NetworkSpawn(); // visible client ; le host garde la ref dans Objects

            spawned.Add( clone );
            placed.Add( groundXY );
            }
        }

        // Creatures are added after vegetation, into the same container, so they share its culling
        // and teardown.
        _creatureManager?.SpawnCreatureChunk( chunkX, chunkY, container, ChunkSize, WorldSeed );

        _activeChunks[ChunkKey( chunkX, chunkY )] = new ChunkInstance
        {
            ChunkX = chunkX, ChunkY = chunkY, Container = container,
            Objects = spawned, PlacedXY = placed
        };
    }

    private void DespawnChunk( long key )
    {
        if ( !_activeChunks.TryGetValue( key, out var chunk ) ) return;
        // The entry is removed before the objects are destroyed, so the chunk no longer counts as
        // loaded.
        _activeChunks.Remove( key );
        DestroyChunkObjects( chunk );
    }

    private void DestroyChunkObjects( ChunkInstance chunk )
    {
        // Clones already destroyed elsewhere are skipped by the IsValid check.
        if ( chunk.Objects != null )
            foreach ( var obj in chunk.Objects )
                if ( obj != null && obj.IsValid ) obj.Destroy();

        if ( chunk.Container != null && chunk.Container.IsValid )
            chunk.Container.Destroy();
    }

    private bool TryFindGround( Vector3 fromAbove, out Vector3 groundPos )
    {
        groundPos = default;

        // Straight down from the start point; with the defaults, the ray reaches from z=5000 down
        // to z=-10000.
        var tr = Scene.Trace.Ray( new Ray( fromAbove, -Vector3.Up ), RaycastMaxDistance );
        // Each ignored tag is added to the trace, so other vegetation or triggers cannot act as
        // ground.
        foreach ( var tag in GroundIgnoreTags )
            tr = tr.WithoutTags( tag );

        var result = tr.Run();
        if ( !result.Hit ) return false;

        groundPos = result.HitPosition;
        return true;
    }

    /// <summary>Renvoie <c>true</c> si <paramref name="candidate" /> est à moins de <paramref name="minDist" /> de l'une des positions déjà placées.</summary>
    private static bool IsTooClose( Vector2 candidate, List<Vector2> placed, float minDist )
    {
        var minSq = minDist * minDist;
        foreach ( var p in placed )
            if ( (candidate - p).LengthSquared < minSq ) return true;
        return false;
    }

    /// <summary>Arbres déjà spawnés dans les autres chunks actifs (évite le chevauchement aux bords).</summary>
    private bool IsTooCloseToOtherChunks( Vector2 candidate, float minDist )
    {
        // Scans every placed point of every loaded chunk, so cost grows with the total number of
        // trees loaded.
        if ( minDist <= 0f ) return false;

        var minSq = minDist * minDist;
        foreach ( var chunk in _activeChunks.Values )
        {
            if ( chunk.PlacedXY == null ) continue;
            foreach ( var p in chunk.PlacedXY )
                if ( (candidate - p).LengthSquared < minSq ) return true;
        }

        return false;
    }

    /// <summary>Détecte un collider tagué <code>vegetation</code> dans un disque horizontal (autres arbres / prefab).</summary>
    private bool HasNearbyVegetationCollider( Vector3 groundPos )
    {
        // Half of the spacing is used as the sphere radius; a spacing of 110 gives a sweep of
        // radius 55.
        var r = MinTreeSpacing * 0.5f;
        if ( r <= 0f ) return false;

        // The sphere is raised 100 units and swept a tiny distance upward, which acts as an
        // overlap test above the ground point.
        var start = groundPos + Vector3.Up * 100f;
        var result = Scene.Trace
            .Sphere( r, start, start + Vector3.Up * 0.01f )
            .WithTag( "vegetation" )
            .Run();

        return result.Hit;
    }

    /// <summary>Renvoie <c>true</c> si un objet tagué dans <see cref="ExclusionTags" /> se trouve à moins de <see cref="ExclusionRadius" /> de la position donnée.</summary>
    private bool IsNearExcludedObject( Vector3 pos )
    {
        if ( ExclusionTags == null || ExclusionTags.Count == 0 || ExclusionRadius <= 0f ) return false;

        // One sphere trace per tag; it stops at the first tag that hits.
        foreach ( var tag in ExclusionTags )
        {
            var result = Scene.Trace
                .Sphere( ExclusionRadius, pos, pos + Vector3.Up * 0.01f )
                .WithTag( tag )
                .Run();

            if ( result.Hit ) return true;
        }

        return false;
    }

    private BiomeVegetationProfile FindProfile( BiomeType biome )
    {
        if ( Profiles == null ) return null;
        // The first valid profile for the biome wins, so duplicate biome profiles further down the
        // list are ignored.
        foreach ( var profile in Profiles )
            if ( profile != null && profile.IsValid && profile.Biome == biome )
                return profile;
        return null;
    }

    private List<Vector3> CollectPlayerPositions()
    {
        var positions = new List<Vector3>();

        // Only valid player components contribute; only their XY is used by callers.
        ScenePlayerRegistry.ForEachInScene( Scene, pc =>
        {
            if ( pc != null && pc.IsValid )
                positions.Add( pc.WorldPosition );
        } );

        return positions;
    }

    /// <summary>Renvoie le conteneur du chunk actuellement chargé qui contient <paramref name="worldPos" />, ou null sinon.</summary>
    public GameObject GetChunkContainerForWorldPosition( Vector3 worldPos )
    {
        // Uses the same floor mapping as streaming and ignores z; it returns null for chunks that
        // are not loaded, including queued ones.
        var cx = WorldToChunkCoord( worldPos.x );
        var cy = WorldToChunkCoord( worldPos.y );
        if ( _activeChunks.TryGetValue( ChunkKey( cx, cy ), out var chunk ) && chunk.Container != null && chunk.Container.IsValid )
            return chunk.Container;
        return null;
    }

    /// <summary>
    /// Floor instead of truncation keeps negatives correct: x=-10 with size 512 maps to chunk -1,
    /// not 0.
    /// </summary>
    private int WorldToChunkCoord( float worldCoord ) => (int)MathF.Floor( worldCoord / ChunkSize );
    private Vector2 ChunkCenter( int cx, int cy ) => new( (cx + 0.5f) * ChunkSize, (cy + 0.5f) * ChunkSize );
    /// <summary>
    /// Each coordinate is taken as 32 raw bits, so negatives survive; cx=-1, cy=2 packs to
    /// 0xFFFFFFFF00000002.
    /// </summary>
    private static long ChunkKey( int cx, int cy ) => ((long)(uint)cx << 32) | (uint)cy;
    private static void ChunkKeyToCoords( long key, out int cx, out int cy )
    {
        // An arithmetic right shift restores the sign of cx, and the int cast of the low 32 bits
        // restores a negative cy.
        cx = (int)(key >> 32);
        cy = (int)(key & 0xFFFFFFFF);
    }

    private Vector3 WorldToGizmoLocal( Vector3 world ) => WorldTransform.PointToLocal( world );

    protected override void DrawGizmos()
    {
        foreach ( var kvp in _activeChunks )
        {
            ChunkKeyToCoords( kvp.Key, out var cx, out var cy );
            var center = ChunkCenter( cx, cy );
            var pos = new Vector3( center.x, center.y, 0f );
            // Gizmos draw in this component's local space, so chunk centres are converted from
            // world space.
            var local = WorldToGizmoLocal( pos );

            Gizmo.Draw.Color = Color.Cyan.WithAlpha( 0.25f );
            // Each loaded chunk is outlined as a flat box 100 units tall around its centre at z=0,
            // whether it is visible or hidden.
            Gizmo.Draw.LineBBox( BBox.FromPositionAndSize( local,
                new Vector3( ChunkSize, ChunkSize, 100f ) ) );
        }
    }
}
