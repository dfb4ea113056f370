/*
 * Runs on the host when a client asks to spawn its team train from a terminal. It searches the
 * active scene and the GameManager's scene for the caller's player. In the first scene with a
 * GameManager, it refuses if a train is already active, then picks the terminal nearest the sent
 * position and checks two distances before that terminal spawns.
 */
using System.Collections.Generic;
using System.Linq;
using Sandbox;

/// <summary>
/// RPC statique host pour spawn du train d’équipe (même pattern que <span style="color: #4EC9B0;">WeaponSpawnRpc</span>).
/// </summary>
public static class TrainStationSpawnRpc
{
	[Rpc.Host( NetFlags.Reliable )]
	public static void HostSpawnTrain( Vector3 terminalWorldPosition )
	{
		var caller = Rpc.Caller;
		if ( !Networking.IsHost || caller == null )
			return;

		var scenes = new List<Scene>();
		if ( Game.ActiveScene != null )
			scenes.Add( Game.ActiveScene );
		var gmScene = Game.ActiveScene?.GetAllComponents<GameManager>().FirstOrDefault()?.Scene;
		if ( gmScene != null && !scenes.Contains( gmScene ) )
			scenes.Add( gmScene );

		PlayerController host = null;
		foreach ( var scene in scenes )
		{
			host = ScenePlayerRegistry.FindByOwner( scene, caller );
			if ( host != null )
				break;
		}

		if ( host == null )
		{
			Log.Warning( "[TrainStation] HOST: joueur introuvable pour spawn train." );
			return;
		}

		foreach ( var scene in scenes )
		{
			var gm = scene.GetAllComponents<GameManager>().FirstOrDefault();
			if ( gm == null )
				continue;

			// Only one active train is allowed, so an existing root ends the call without trying
			// later scenes.
			if ( gm.GetActiveTrainRoot() != null )
				return;

			var terminal = scene.GetAllComponents<TrainStationTerminal>()
				.OrderBy( t => ( t.WorldPosition - terminalWorldPosition ).Length )
				.FirstOrDefault();

			// The sent position must match a real terminal: one 150 units away is rejected even
			// when nearest.
			if ( terminal == null || ( terminal.WorldPosition - terminalWorldPosition ).Length > 120f )
			{
				Log.Warning( "[TrainStation] HOST: terminal introuvable ou trop loin de la position indiquée." );
				return;
			}

			// The host's own copy of the player position is checked.
			if ( ( host.WorldPosition - terminal.WorldPosition ).Length > terminal.HostMaxUseDistance )
			{
				Log.Warning( "[TrainStation] HOST: joueur trop loin du terminal." );
				return;
			}

			terminal.HostPerformSpawnTrain( gm );
			return;
		}
	}
}
