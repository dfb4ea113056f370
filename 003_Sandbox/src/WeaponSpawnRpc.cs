/// <summary>RPC statique pour spawn d'arme côté host. Utilisé car le GameManager a NetworkMode: 0 et ne peut pas recevoir d'RPC. Une RPC statique n'a pas besoin d'un objet réseau. Connection n'est pas passé en argument (non sérialisable) — on utilise Rpc.Caller côté host.</summary>
public static class WeaponSpawnRpc
{
	[Rpc.Host( NetFlags.Reliable )]
	public static void HostSpawnWeapon( string weaponId )
	{
		var caller = Rpc.Caller;
		Log.Info( $"[Weapon] HOST reçoit HostSpawnWeapon({weaponId}) de {caller?.DisplayName ?? "?"}" );
		if ( !Networking.IsHost || caller is null )
			return;
		var scenes = new List<Scene>();
		if ( Game.ActiveScene is not null )
			scenes.Add( Game.ActiveScene );
		var gm = Game.ActiveScene?.GetAllComponents<GameManager>().FirstOrDefault();
		if ( gm?.Scene is not null && !scenes.Contains( gm.Scene ) )
			scenes.Add( gm.Scene );
		PlayerController playerController = null;
		foreach ( var scene in scenes )
		{
			playerController = scene.GetAllComponents<PlayerController>().FirstOrDefault( p => p.Network.Owner == caller );
			if ( playerController is not null )
				break;
		}
		if ( playerController is null )
		{
			Log.Warning( $"[Weapon] HOST: joueur introuvable pour {caller.DisplayName}" );
			return;
		}
		playerController.Components.Get<PlayerWeaponController>()?.HostSpawnWeaponInternal( weaponId );
	}
}
