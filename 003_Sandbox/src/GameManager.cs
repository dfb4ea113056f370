/*
 * Runs the multiplayer session for a scene. On start it registers itself as the static Instance,
 * finds a weapon registry, and can open a lobby. As host it spawns a player prefab for each
 * connection under the player limit, and on disconnect it destroys the player that connection
 * owns. One shared team train is tracked in SyncedTrain: the host tries to spawn it from the
 * nearest TrainStationTerminal during fixed updates and before each player spawn, and clears the
 * reference when the train becomes invalid or is reported destroyed. Player positions come first
 * from the train's TrainPlayerSpawnPoint components, then from SpawnPoints, then from a spot above
 * the manager; first spawns take turns in order, while the static respawn helper picks at random.
 */
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Handles multiplayer lifecycle: creates server, spawns players, handles disconnects.
///
/// Setup in the Inspector:
///   - PlayerPrefab → drag Assets/prefabs/player/Player.prefab
///   - SpawnPoints  → drag your SpawnPoint GameObjects
///   - MaxPlayers   → 4 (default)
/// </summary>
[Description( @"Place this component once in the scene. It creates the server on start, spawns a player for each connection, and despawns it when they leave. Setup in the Inspector: - PlayerPrefab → drag Assets/prefabs/player/Player.prefab - SpawnPoints → drag your SpawnPoint GameObjects - MaxPlayers → 4 (default)" )]
public sealed class GameManager : Component, Component.INetworkListener
{
    /// <summary>If true, automatically creates a server when the scene loads.</summary>
    [Property, Description( "If true, automatically creates a server when the scene loads." )]
    [DefaultValue( true )]
    public bool StartServer { get; set; } = true;

    /// <summary>Maximum simultaneous players (connections above this are ignored).</summary>
    [Property, Description( "Maximum simultaneous players (connections above this are ignored)." )]
    [Range( 1, 16 ), DefaultValue( 4 )]
    public int MaxPlayers { get; set; } = 4;

    /// <summary>Spawn point GameObjects (have a SpawnPoint component). Round-robin order.</summary>
    [Property, Description( "Spawn point GameObjects (have a SpawnPoint component). Round-robin order." )]
    public List<GameObject> SpawnPoints { get; set; } = new();

    /// <summary>
    /// Host : au démarrage (réseau actif), spawn le train à la gare via le premier <see cref="TrainStationTerminal"/> trouvé
    /// si aucun train d’équipe n’existe encore.
    /// </summary>
    [Property, Description( "Host : au démarrage (réseau actif), spawn le train à la gare via le premier <span style=\"color: #4EC9B0;\">TrainStationTerminal</span> trouvé " +
        "si aucun train d’équipe n’existe encore." )]
    [DefaultValue( true )]
    public bool SpawnTrainAtStationOnStart { get; set; } = true;

    /// <summary>
    /// Si le train a des <see cref="TrainPlayerSpawnPoint"/>, les utiliser pour spawner les joueurs (round-robin) avant <see cref="SpawnPoints"/>.
    /// </summary>
    [Property, Description( "Si le train a des <span style=\"color: #4EC9B0;\">TrainPlayerSpawnPoint</span>, les utiliser pour spawner les joueurs (round-robin) avant <span style=\"color: #4EC9B0;\">GameManager</span>.<span style=\"color: #DCDCDC;\">SpawnPoints</span>." )]
    [DefaultValue( true )]
    public bool PreferTrainPlayerSpawns { get; set; } = true;

    /// <summary>The player prefab to instantiate for each connection.</summary>
    [Property, Description( "The player prefab to instantiate for each connection." )]
    public GameObject PlayerPrefab { get; set; }

    /// <summary>
    /// Optional; OnStart fills it with the first WeaponRegistry in the scene when it is unset or
    /// invalid.
    /// </summary>
    [Property, Description( "Registry des armes (optionnel). Si null, le PlayerWeaponController cherche dans la scène." )]
    public WeaponRegistry WeaponRegistry { get; set; }

    [Property, Description( "Voie utilisée par <span style=\"color: #4EC9B0;\">TrainAlongRail</span> sur le train spawné (prefab sans ref scène)." )]
    public TrainRailPath PrimaryTrainRail { get; set; }

    /// <summary>
    /// Holds the single team train; GetActiveTrainRoot filters it to a valid object, and a null or
    /// invalid value is what lets TrySpawnInitialTrainAtStation proceed.
    /// </summary>
    [Sync( SyncFlags.Query ), Change( "OnSyncedTrainChanged" )]
    [Description( "Train d’équipe unique (coop). Répliqué depuis le host." )]
    public GameObject SyncedTrain
    {
        get => _syncedTrain;
        // The handler runs only when the reference actually changes, so assigning the same object
        // again does nothing.
        set { var old = _syncedTrain; _syncedTrain = value; if ( old != value ) OnSyncedTrainChanged( old, value ); }
    }

    private GameObject _syncedTrain;

    private void OnSyncedTrainChanged( GameObject oldValue, GameObject newValue )
    {
    }

    /// <summary>Joueur local (host ou client). Null si pas encore spawné.</summary>
    [Description( "Joueur local (host ou client). Null si pas encore spawné." )]
    public static PlayerController LocalPlayer { get; private set; }

    /// <summary>Appelé par HUDHelper quand il trouve le joueur via fallback (client).</summary>
    [Description( "Appelé par HUDHelper quand il trouve le joueur via fallback (client)." )]
    public static void SetLocalPlayerFromFallback( PlayerController ctrl )
    {
        // Overwrites whatever SpawnPlayer recorded, with no ownership check.
        LocalPlayer = ctrl;
    }

    /// <summary>Racine valide du train d’équipe, ou null.</summary>
    [Description( "Racine valide du train d’équipe, ou null." )]
    public GameObject GetActiveTrainRoot()
    {
        var r = SyncedTrain;
        // A reference to a destroyed object comes back as null, so callers treat a stale train the
        // same as no train.
        return r is { IsValid: true } ? r : null;
    }

    /// <summary>Host : efface la ref si le GO détruit correspond au train d’équipe.</summary>
    [Description( "Host : efface la ref si le GO détruit correspond au train d’équipe." )]
    public void TryClearTrainIfMatches( GameObject destroyedRoot )
    {
        // Only offline play or the host changes the synced reference; clients return without
        // changes.
        if ( !GameNetworkAuthority.IsOfflineOrHost )
            return;
        if ( destroyedRoot == null )
            return;
        // Reference comparison; destroying any other object leaves the train tracked.
        if ( SyncedTrain == destroyedRoot )
            SyncedTrain = null;
    }

    /// <summary>GameManager démarré de la scène courante (null avant son OnStart).</summary>
    public static GameManager Instance { get; private set; }

    /// <summary>Premier <see cref="GameManager"/> dans la scène.</summary>
    [Description( "Premier <span style=\"color: #4EC9B0;\">GameManager</span> dans la scène." )]
    public static GameManager FindInScene( Scene scene )
    {
        // Returns null for a null scene or when no manager exists; with several managers, the
        // first one enumerated wins. Unlike Instance, it works before OnStart.
        return scene == null ? null : scene.GetAllComponents< GameManager >().FirstOrDefault();
    }

    protected override void OnFixedUpdate()
    {
        // Drops a reference to a destroyed train so GetActiveTrainRoot and the retry below see no
        // train.
        if ( GameNetworkAuthority.IsOfflineOrHost && SyncedTrain != null && !SyncedTrain.IsValid )
            SyncedTrain = null;

        // Retries the station spawn on each fixed update until a train exists, for at most 600
        // attempts. The counter is never reset, so automatic retries stop after that for this
        // component, though SpawnPlayer still tries.
        if ( SpawnTrainAtStationOnStart && GameNetworkAuthority.IsOfflineOrHost && GetActiveTrainRoot() == null && _trainStartupTicks < 600 )
        {
            _trainStartupTicks++;
            TrySpawnInitialTrainAtStation();
        }
    }

    /// <summary>
    /// Turn counter shared by the train points and the SpawnPoints list; it only grows, and taking
    /// it modulo the current list size picks the slot.
    /// </summary>
    private int _spawnIndex;
    private int _trainStartupTicks;

    protected override void OnStart()
    {
        // Set first so other components can reach the manager; OnDestroy clears it only if it
        // still points here.
        Instance = this;

        // Falls back to the first registry in the scene when none was assigned or the assigned one
        // is invalid; it can still end up null.
        if ( WeaponRegistry == null || !WeaponRegistry.IsValid )
        {
            WeaponRegistry = Scene.GetAllComponents< WeaponRegistry >().FirstOrDefault();
        }

        // Skips lobby creation when networking is already active, so a peer already in a session
        // does not create a second lobby.
        if ( StartServer && !Networking.IsActive )
        {
            Log.Info( "[Network] Création du serveur…" );
            Networking.CreateLobby( new Sandbox.Network.LobbyConfig() );
        }
    }

    protected override void OnDestroy()
    {
        // The guard keeps a newer manager's registration from being wiped when an older one is
        // destroyed.
        if ( Instance == this )
            Instance = null;
    }

    // -------------------------------------------------------
    // INetworkListener
    // -------------------------------------------------------

    /// <summary>Called on the HOST when a client is fully connected and ready to play.</summary>
    [Description( "Called on the HOST when a client is fully connected and ready to play." )]
    public void OnActive( Connection connection )
    {
        // Connection.All is counted at call time and compared with MaxPlayers: with MaxPlayers 4,
        // a count of 4 still spawns and a count of 5 is refused.
        var count = Connection.All.Count();
        Log.Info( $"[Network] {connection.DisplayName} a rejoint ({count}/{MaxPlayers})" );

        // Every peer logs the join, but only the host spawns.
        if ( !Networking.IsHost )
            return;

        if ( count > MaxPlayers )
        {
            Log.Warning( $"[Network] Serveur plein ! {connection.DisplayName} ne peut pas rejoindre." );
            // The connection stays connected; it simply gets no player object.
            return;
        }

        SpawnPlayer( connection );
    }

    /// <summary>Called when a client disconnects.</summary>
    [Description( "Called when a client disconnects." )]
    public void OnDisconnected( Connection connection )
    {
        Log.Info( $"[Network] {connection.DisplayName} a quitté" );
        // Destroys the first PlayerController owned by the leaving connection; the break means at
        // most one is removed per disconnect.
        foreach ( var pc in Scene.GetAllComponents< PlayerController >() )
        {
            if ( pc.Network.Owner == connection )
            {
                // Clears the static reference so nothing keeps using a destroyed controller.
                if ( pc == LocalPlayer )
                    LocalPlayer = null;
                pc.GameObject.Destroy();
                break;
            }
        }
    }

    // -------------------------------------------------------
    // Spawn
    // -------------------------------------------------------

    private void SpawnPlayer( Connection conn )
    {
        // Without a prefab nothing spawns and _spawnIndex does not advance.
        if ( PlayerPrefab == null )
        {
            Log.Error( "[Network] PlayerPrefab introuvable. Assigne-le sur le GameManager dans l'Inspector." );
            return;
        }

        // Makes sure the train exists before its spawn points are read, so the first player can
        // land on the train even before the fixed-update retry has succeeded.
        TrySpawnInitialTrainAtStation();

        // Used when there are neither train points nor SpawnPoints: 50 units above the manager.
        var spawnPos  = WorldPosition + Vector3.Up * 50f;
        var spawnRot  = Rotation.Identity;
        var trainRoot = GetActiveTrainRoot();
        Log.Info( $"[SpawnPlayer] trainRoot={trainRoot?.Name ?? "NULL"} PreferTrainSpawns={PreferTrainPlayerSpawns}" );
        // With PreferTrainPlayerSpawns off, train points are skipped and only the SpawnPoints list
        // is used.
        var trainSpawns = !PreferTrainPlayerSpawns
            ? Array.Empty<TrainPlayerSpawnPoint>()
            : GetOrderedTrainPlayerSpawnPoints( trainRoot );
        Log.Info( $"[SpawnPlayer] trainSpawns.Count={trainSpawns.Count}" );

        if ( trainSpawns.Count > 0 )
        {
            // For example, with 3 train points and _spawnIndex 4, slot 1 is picked.
            var sp = trainSpawns[_spawnIndex % trainSpawns.Count];
            spawnPos = sp.WorldPosition;
            spawnRot = sp.WorldRotation;
            _spawnIndex++;
            Log.Info( $"[SpawnPlayer] TrainPlayerSpawnPoint trouvé → {spawnPos}" );
        }
        else if ( SpawnPoints.Count > 0 )
        {
            var point = SpawnPoints[_spawnIndex % SpawnPoints.Count];
            // A null entry keeps the default position but still uses up a turn.
            if ( point != null )
            {
                spawnPos = point.WorldPosition;
                spawnRot = point.WorldRotation;
            }
            _spawnIndex++;
            Log.Info( $"[SpawnPlayer] SpawnPoint normal → {spawnPos}" );
        }
        else
        {
            Log.Warning( $"[SpawnPlayer] Aucun spawn trouvé → position par défaut {spawnPos}" );
        }

        // Passing conn to NetworkSpawn makes that connection the owner; OnDisconnected finds the
        // object through this owner.
        var go = PlayerPrefab.Clone( spawnPos, spawnRot );
        go.NetworkSpawn( conn );
        var ctrl = go.Components.Get< PlayerController >();
        if ( ctrl != null ) // PlayerController peut être null sur le prefab
        {
            // The second case marks the controller as local when this peer is host,
            // Connection.Local is null and exactly one connection exists.
            if ( conn == Connection.Local || ( Networking.IsHost && Connection.Local == null && Connection.All.Count() == 1 ) )
            {
                LocalPlayer = ctrl;
            }
        }

        Log.Info( $"[Network] Joueur spawné pour {conn.DisplayName} en {spawnPos}" );
    }

    /// <summary>Host / offline : spawn train à la gare si pas encore de train (idempotent).</summary>
    [Description( "Host / offline : spawn train à la gare si pas encore de train (idempotent)." )]
    private void TrySpawnInitialTrainAtStation()
    {
        if ( !SpawnTrainAtStationOnStart || !GameNetworkAuthority.IsOfflineOrHost )
            return;
        // Also returns when networking is active and this peer is not the host.
        if ( Networking.IsActive && !Networking.IsHost )
            return;
        // With a valid train already tracked, no terminal is asked, so repeated calls are
        // harmless.
        if ( GetActiveTrainRoot() != null )
            return;

        // Picks the terminal nearest the manager by world distance; if there is none, nothing
        // happens and the next tick or player spawn tries again.
        var terminal = Scene.GetAllComponents< TrainStationTerminal >()
            .OrderBy( t => ( t.WorldPosition - WorldPosition ).Length )
            .FirstOrDefault();
        // Hands this manager to the terminal, which performs the spawn.
        terminal?.HostPerformSpawnTrain( this );
    }

    /// <summary>Points de spawn joueur sur le train (triés), ou liste vide.</summary>
    [Description( "Points de spawn joueur sur le train (triés), ou liste vide." )]
    public static IReadOnlyList< TrainPlayerSpawnPoint > GetOrderedTrainPlayerSpawnPoints( GameObject trainRoot )
    {
        // Null or destroyed roots give an empty list, not null, so callers can read Count
        // directly.
        if ( trainRoot == null || !trainRoot.IsValid )
            return Array.Empty< TrainPlayerSpawnPoint >();

        // Searches the root and all its descendants and keeps enabled, valid points. Ties in
        // SpawnOrder are broken by GameObject name with ordinal comparison, so the same hierarchy
        // always gives the same order.
        return trainRoot.Components
            .GetAll< TrainPlayerSpawnPoint >( FindMode.EverythingInSelfAndDescendants )
            .Where( c => c != null && c.Enabled && c.IsValid )
            .OrderBy( c => c.SpawnOrder )
            .ThenBy( c => c.GameObject.Name, StringComparer.Ordinal )
            .ToList();
    }

    /// <summary>
    /// Respawn / fallback : d’abord les <see cref="TrainPlayerSpawnPoint"/> du train d’équipe, sinon
    /// <see cref="GameManager.SpawnPoints"/>, sinon au-dessus du <see cref="GameManager"/>.
    /// </summary>
    [Description( "Respawn / fallback : d’abord les <span style=\"color: #4EC9B0;\">TrainPlayerSpawnPoint</span> du train d’équipe, sinon " +
        "<span style=\"color: #4EC9B0;\">GameManager</span>.<span style=\"color: #DCDCDC;\">SpawnPoints</span>, sinon au-dessus du <span style=\"color: #4EC9B0;\">GameManager</span>." )]
    public static bool TryGetRandomSpawnWorldTransform(
        Scene scene,
        out Vector3 position,
        out Rotation rotation,
        [Description( "Racine train si le point choisi est sur le convoi (pour parentage)." )]
        out GameObject spawnTrainRootOrNull )
    {
        // The out values are set before any return, so on false the caller gets a default
        // position, identity rotation and a null root.
        position = default;
        rotation = Rotation.Identity;
        spawnTrainRootOrNull = null;
        if ( scene == null )
            return false;

        // Uses the scene lookup rather than Instance, so any scene reference works.
        var gm = FindInScene( scene );
        if ( gm == null )
            return false;

        var trainRoot = gm.GetActiveTrainRoot();
        var trainPts = GetOrderedTrainPlayerSpawnPoints( trainRoot );
        if ( trainPts.Count > 0 )
        {
            // Picks at random, unlike SpawnPlayer's turn order; the train root is returned only in
            // this branch, for parenting.
            var pick = trainPts[System.Random.Shared.Next( trainPts.Count )];
            position = pick.WorldPosition;
            rotation = pick.WorldRotation;
            spawnTrainRootOrNull = trainRoot;
            return true;
        }

        if ( gm.SpawnPoints != null )
        {
            // Null or destroyed entries are removed before picking, whereas SpawnPlayer indexes
            // the raw list.
            var candidates = gm.SpawnPoints.Where( sp => sp != null && sp.IsValid ).ToList();
            if ( candidates.Count > 0 )
            {
                var pick = candidates[System.Random.Shared.Next( candidates.Count )];
                position = pick.WorldPosition;
                rotation = pick.WorldRotation;
                return true;
            }
        }

        // The last resort still returns true; false comes only from a missing scene or manager.
        position = gm.WorldPosition + Vector3.Up * 50f;
        rotation = Rotation.Identity;
        return true;
    }
}
