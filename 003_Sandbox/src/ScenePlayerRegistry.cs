using System;
using System.Collections.Generic;
using Sandbox;

public static class ScenePlayerRegistry
{
	/// <summary>Une entrée par proxy de joueur dans chaque scène (Start / OnDestroy).</summary>
	private static readonly Dictionary<Scene, List<PlayerController>> ByScene = new();

	private static readonly Dictionary<PlayerController, Scene> ControllerToScene = new();

	public static void Register( PlayerController pc )
	{
		if ( pc == null || !pc.GameObject.IsValid )
			return;

		var scene = pc.Scene;
		if ( scene == null )
			return;

		Unregister( pc );

		if ( !ByScene.TryGetValue( scene, out var list ) )
		{
			list = new List<PlayerController>();
			ByScene[scene] = list;
		}

		list.Add( pc );
		ControllerToScene[pc] = scene;
	}

	public static void Unregister( PlayerController pc )
	{
		if ( pc == null )
			return;
		if ( !ControllerToScene.TryGetValue( pc, out var scene ) )
			return;

		ControllerToScene.Remove( pc );

		if ( !ByScene.TryGetValue( scene, out var list ) )
			return;

		list.Remove( pc );
		if ( list.Count == 0 )
			ByScene.Remove( scene );
	}

	/// <summary>Itère les joueurs de la scène (y compris proxies). Ignore les entrées invalides.</summary>
	public static void ForEachInScene( Scene scene, Action<PlayerController> action )
	{
		if ( scene == null || action == null )
			return;

		if ( !ByScene.TryGetValue( scene, out var list ) || list.Count == 0 )
			return;

		for ( var i = 0; i < list.Count; i++ )
		{
			var pc = list[i];
			if ( pc == null || !pc.GameObject.IsValid )
				continue;

			action( pc );
		}
	}

	/// <summary>
	/// Premier joueur de la scène dont <see cref="Component.Network"/>.Owner correspond
	/// (ex. <see cref="Connection.Local"/>, <see cref="Rpc.Caller"/>).
	/// </summary>
	public static PlayerController FindByOwner( Scene scene, Connection owner )
	{
		if ( scene == null || owner == null )
			return null;

		if ( !ByScene.TryGetValue( scene, out var list ) )
			return null;

		for ( var i = 0; i < list.Count; i++ )
		{
			var pc = list[i];
			if ( pc == null || !pc.GameObject.IsValid )
				continue;
			if ( pc.Network.Owner == owner )
				return pc;
		}

		return null;
	}
}
