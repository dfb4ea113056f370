using Sandbox;

/// <summary>
/// Host / offline : fait apparaître des <see cref="WorldPickup"/> (ou des prefabs portables) dans le monde.
/// </summary>
public static class WorldPickupSpawner
{
	/// <summary>Pickup comme son prefab : <see cref="WorldPickup"/> + <see cref="Rigidbody"/> (vitesse / rotation de départ) à la racine, enfant « Visual » (modèle + boîte).</summary>
	public static GameObject SpawnAt( Scene scene, Vector3 position, Rotation rotation, InventoryItem item, Vector3? impulse = null, Vector3? angularVelocity = null )
	{
		if ( scene is null || item is null || !GameNetworkAuthority.IsOfflineOrHost )
			return null;

		var go = scene.CreateObject();
		go.Name = "WorldPickup";
		go.NetworkMode = NetworkMode.Object;
		var visual = scene.CreateObject();
		visual.Name = "Visual";
		visual.Parent = go;
		visual.Components.Create<ModelRenderer>();
		visual.Components.Create<BoxCollider>();
		go.WorldPosition = position;
		go.WorldRotation = rotation;

		var body = go.Components.Create<Rigidbody>();
		body.Velocity = impulse ?? Vector3.Zero;
		body.AngularVelocity = angularVelocity ?? Vector3.Zero;
		go.Components.Create<WorldPickup>().ApplyItemFromHost( item );
		go.NetworkSpawn();
		return go;
	}

	public static GameObject SpawnInFrontOfPlayer( PlayerController player, InventoryItem item, float forward, float up )
	{
		if ( player is null || !player.IsValid )
			return null;
		return SpawnAt( player.Scene, player.WorldPosition + player.WorldRotation.Forward * forward + Vector3.Up * up, player.WorldRotation, item );
	}

	/// <summary>Clone le prefab portable (ex. planche) ; null si le prefab est introuvable.</summary>
	public static GameObject SpawnCarryablePrefabAt( Scene scene, Vector3 position, Rotation rotation, string prefabPath )
	{
		if ( scene is null || !GameNetworkAuthority.IsOfflineOrHost || string.IsNullOrWhiteSpace( prefabPath )
			|| !ResourceLibrary.TryGet<PrefabFile>( prefabPath.Trim(), out var pf ) || SceneUtility.GetPrefabScene( pf ) is not { } prefab )
			return null;

		var go = prefab.Clone( position, rotation );
		go.NetworkSpawn();
		return go;
	}
}
