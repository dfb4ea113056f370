using System;
using System.Linq;
using Sandbox;

/// <summary>
/// Terminal interactif de gare : ouvre l’UI ; spawn du train d’équipe via <see cref="TrainStationSpawnRpc"/> (host).
/// Les refs <see cref="ParkingZone"/> / point de spawn sont résolues sous le root de la gare
/// (remonte les parents jusqu’à trouver un GO qui a un enfant <c>TrainSpawnPoint</c> ou <c>VehicleSpawnPoint</c>).
/// </summary>
public sealed class TrainStationTerminal : InteractableBase
{
	[Property] public string TrainPrefabResource { get; set; } = "prefabs/train/team_train.prefab";

	[Property] public float HostMaxUseDistance { get; set; } = 400f;

	[Property] public TrainStationParkingZone ParkingZone { get; set; }

	/// <summary>Ray-test vers le sol sous le point de spawn (la hauteur du point peut flotter au-dessus du terrain).</summary>
	[Property] public bool SnapSpawnToGround { get; set; } = true;

	[Property, Range( 16f, 512f )]
	public float SpawnGroundRayStartAbove { get; set; } = 160f;

	[Property, Range( 128f, 4096f )]
	public float SpawnGroundRayLength { get; set; } = 1200f;

	/// <summary>Pivot du train au-dessus du sol touché (la cabine ne doit pas plonger dans le terrain).</summary>
	[Property, Range( 0f, 250f )]
	public float SpawnPivotHeightAboveGround { get; set; } = 22f;

	/// <summary>Point d’apparition du train d’équipe (enfant nommé <c>TrainSpawnPoint</c> ou <c>VehicleSpawnPoint</c> sous la gare).</summary>
	[Property]
	public GameObject TrainSpawnPoint { get; set; }

	protected override void OnStart()
	{
		base.OnStart();
		ResolveStationReferences();
	}

	/// <summary>
	/// Premier ancêtre ayant un enfant TrainSpawnPoint/VehicleSpawnPoint ; à défaut, le parent direct du terminal (ou null).
	/// </summary>
	private GameObject GetStationRootOrNull()
	{
		for ( var a = GameObject; a != null && a.IsValid; a = a.Parent )
			foreach ( var c in a.Children )
			{
				if ( c == null || !c.IsValid ) continue;
				if ( string.Equals( c.Name, "TrainSpawnPoint", StringComparison.OrdinalIgnoreCase )
					|| string.Equals( c.Name, "VehicleSpawnPoint", StringComparison.OrdinalIgnoreCase ) )
					return a;
			}
		var p = GameObject.Parent;
		return p is { IsValid: true } ? GameObject.Parent : null;
	}

	private void ResolveStationReferences()
	{
		var root = GetStationRootOrNull();
		if ( root == null || !root.IsValid )
			return;

		if ( ParkingZone == null )
		{
			var parkingGo = root.Children.FirstOrDefault( c =>
				c != null && c.IsValid && string.Equals( c.Name, "ParkingZone", StringComparison.OrdinalIgnoreCase ) );
			ParkingZone = parkingGo?.Components.Get<TrainStationParkingZone>();
		}

		if ( TrainSpawnPoint == null )
		{
			TrainSpawnPoint = root.Children.FirstOrDefault( c =>
				c != null && c.IsValid && string.Equals( c.Name, "TrainSpawnPoint", StringComparison.OrdinalIgnoreCase ) );
			if ( TrainSpawnPoint == null )
				TrainSpawnPoint = root.Children.FirstOrDefault( c =>
					c != null && c.IsValid && string.Equals( c.Name, "VehicleSpawnPoint", StringComparison.OrdinalIgnoreCase ) );
			if ( TrainSpawnPoint == null )
				TrainSpawnPoint = FindDescendantByName( root, "TrainSpawnPoint" )
					?? FindDescendantByName( root, "VehicleSpawnPoint" );
		}
	}

	private static GameObject FindDescendantByName( GameObject root, string name )
	{
		if ( root == null || !root.IsValid )
			return null;
		if ( string.Equals( root.Name, name, StringComparison.OrdinalIgnoreCase ) )
			return root;
		foreach ( var c in root.Children )
		{
			var f = FindDescendantByName( c, name );
			if ( f != null )
				return f;
		}
		return null;
	}

	/// <summary>Projette le point de spawn sur le sol (tags vehicle / player / trigger exclus).</summary>
	private void GetSpawnWorldTransform( out Vector3 worldPos, out Rotation worldRot )
	{
		ResolveStationReferences();
		if ( TrainSpawnPoint != null && TrainSpawnPoint.IsValid )
		{
			worldPos = TrainSpawnPoint.WorldPosition;
			worldRot = TrainSpawnPoint.WorldRotation;
		}
		else
		{
			worldPos = WorldPosition + WorldRotation.Forward * 120f;
			worldRot = WorldRotation;
			Log.Warning( "[TrainStation] TrainSpawnPoint introuvable — spawn devant le terminal." );
		}

		if ( SnapSpawnToGround && Scene != null && TrySnapPositionToGround( Scene, ref worldPos ) )
			return;

		if ( SnapSpawnToGround && Scene != null )
			Log.Warning( "[TrainStation] Aucun sol sous le point de spawn — position brute du spawn point." );
	}

	private bool TrySnapPositionToGround( Scene scene, ref Vector3 worldPos )
	{
		var start = worldPos + Vector3.Up * SpawnGroundRayStartAbove;
		var len = SpawnGroundRayStartAbove + SpawnGroundRayLength;
		var tr = scene.Trace
			.Ray( start, start + Vector3.Down * len )
			.WithoutTags( "vehicle", "player", "trigger" )
			.IgnoreGameObjectHierarchy( GameObject );
		var hit = tr.Run();
		if ( !hit.Hit )
			return false;

		worldPos = hit.HitPosition + Vector3.Up * SpawnPivotHeightAboveGround;
		return true;
	}

	private static void ApplySpawnTransform( GameObject clone, Vector3 worldPos, Rotation worldRot )
	{
		if ( clone == null || !clone.IsValid ) return;
		clone.WorldPosition = worldPos;
		clone.WorldRotation = worldRot;
		var rb = clone.Components.Get<Rigidbody>();
		if ( rb != null )
		{
			rb.Velocity = Vector3.Zero;
			rb.AngularVelocity = Vector3.Zero;
		}
	}

	public override string InteractLabel
	{
		get
		{
			var train = GameManager.FindInScene( Scene )?.GetActiveTrainRoot();
			if ( train == null ) return "Ouvrir la gare";
			if ( ParkingZone == null || !ParkingZone.ContainsTrainRoot( train ) )
				return "Rapproche le train";
			return "Ouvrir la gare";
		}
	}

	public override bool CanInteract( GameObject interactor )
	{
		if ( !Enabled || ParkingZone == null ) return false;
		var pc = interactor?.Components.Get<PlayerController>();
		if ( pc == null || pc.CurrentSeat != null ) return false;
		var train = GameManager.FindInScene( Scene )?.GetActiveTrainRoot();
		if ( train == null ) return true;
		return ParkingZone.ContainsTrainRoot( train );
	}

	public override void Interact( GameObject interactor )
	{
		var pc = interactor?.Components.Get<PlayerController>();
		if ( pc == null ) return;
		TrainStationUIManager.Open( this );
	}

	/// <summary>
	/// Host only: train déjà présent → non. Source : prefab ressource <see cref="TrainPrefabResource"/>.
	/// Position + rotation : copies du <see cref="TrainSpawnPoint"/> de la gare (projeté au sol si activé).
	/// </summary>
	public void HostPerformSpawnTrain( GameManager gm )
	{
		if ( !GameNetworkAuthority.IsOfflineOrHost || gm == null )
			return;
		if ( gm.GetActiveTrainRoot() != null ) return;

		GetSpawnWorldTransform( out var worldPos, out var worldRot );
		var clone = CloneTrainAt( worldPos, worldRot );
		if ( clone == null || !clone.IsValid )
		{
			Log.Warning( $"[TrainStation] Prefab train introuvable ou clone échoué : '{TrainPrefabResource}'" );
			return;
		}

		ApplySpawnTransform( clone, worldPos, worldRot );
		clone.NetworkSpawn();
		ApplySpawnTransform( clone, worldPos, worldRot );
		if ( clone.Components.Get<TeamTrain>() == null )
			clone.Components.Create<TeamTrain>();
		gm.SyncedTrain = clone;
		// TrainAlongRail déjà présent si le prefab l’inclut — aligner le Distance sur le spawn point.
		var along = clone.Components.Get<TrainAlongRail>();
		if ( along != null )
			along.HostSnapDistanceToNearestRailPoint( worldPos );

		Log.Info( $"[TrainStation] Train d’équipe spawné à {worldPos}" );
	}

	private GameObject CloneTrainAt( Vector3 worldPos, Rotation worldRot )
	{
		if ( string.IsNullOrWhiteSpace( TrainPrefabResource ) ) return null;
		if ( !ResourceLibrary.TryGet<PrefabFile>( TrainPrefabResource, out var pf ) || pf == null )
			return null;
		var ps = SceneUtility.GetPrefabScene( pf );
		if ( ps == null ) return null;
		var clone = ps.Clone();
		if ( clone == null || !clone.IsValid ) return null;
		ApplySpawnTransform( clone, worldPos, worldRot );
		return clone;
	}
}
