using Sandbox;

/// <summary>
/// Place this on the root of a vehicle that is in the scene (prefab instance).
/// At runtime the host replaces it with a NetworkSpawn'd clone so position/rotation
/// replicate via [Sync( SyncFlags.FromHost )] on BaseVehicle.
/// Clients simply remove the scene instance.
/// Inspector: assign Vehicle Prefab to the same prefab as this object (e.g. bus.prefab).
/// </summary>
public sealed class VehicleNetworkReplacer : Component
{
	[Property]
	public GameObject VehiclePrefab { get; set; }

	protected override void OnStart()
	{
		if ( VehiclePrefab == null )
		{
			Log.Warning( "[Vehicle] VehicleNetworkReplacer: Vehicle Prefab non assigné." );
			return;
		}

		Vector3 pos = GameObject.WorldPosition;
		Rotation rot = GameObject.WorldRotation;

		GameObject.Destroy();

		if ( !Networking.IsHost )
			return;

		var spawned = VehiclePrefab.Clone( pos, rot );
		spawned.NetworkSpawn();
	}
}
