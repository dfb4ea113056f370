using System;
using Sandbox;

/// <summary>
/// Host / offline : fait apparaître des <see cref="WorldPickup"/> (ou des prefabs portables) dans le monde.
/// </summary>
public static class WorldPickupSpawner
{
	public static GameObject SpawnAt( Scene scene, Vector3 position, Rotation rotation, InventoryItem item, Vector3? impulse = null, Vector3? angularVelocity = null ) => throw new NotImplementedException();

	public static GameObject SpawnInFrontOfPlayer( PlayerController player, InventoryItem item, float forward, float up ) => throw new NotImplementedException();

	/// <summary>Clone le prefab portable (ex. planche) ; null si le prefab est introuvable.</summary>
	public static GameObject SpawnCarryablePrefabAt( Scene scene, Vector3 position, Rotation rotation, string prefabPath ) => throw new NotImplementedException();
}
