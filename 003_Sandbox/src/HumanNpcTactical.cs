using System;
using System.Collections.Generic;
using Sandbox;

/// <summary>
/// Utilitaires tactiques pour <see cref="HumanNpcBrain"/> : sélection de couvertures.
/// </summary>
public static class HumanNpcTactical
{
	/// <summary>Choisit le meilleur point de couverture parmi <paramref name="candidates"/> :
	/// doit avoir LOS vers l'ennemi, être le plus proche possible du NPC, et varier selon
	/// <paramref name="varietySalt"/> pour éviter que tous les NPC se ruent au même endroit.</summary>
	public static GameObject PickBestCover(
		Scene scene,
		Vector3 npcPos,
		IReadOnlyList<GameObject> candidates,
		Vector3 enemyPos,
		GameObject ignoreNpc,
		GameObject enemyRoot,
		int varietySalt = 0,
		float tieSlack = 110f )
	{
		if ( scene is null || candidates == null || candidates.Count == 0 ) return null;

		var eyePos = enemyPos + Vector3.Up * 20f;

		float bestDist = float.MaxValue;
		foreach ( var p in candidates )
		{
			if ( p is null || !p.IsValid ) continue;
			var cov = p.WorldPosition + Vector3.Up * 18f;
			if ( !Perception.HasLineOfSight( scene, cov, eyePos, ignoreNpc, enemyRoot, 36f ) ) continue;
			var d = ( p.WorldPosition - npcPos ).Length;
			if ( d < bestDist ) bestDist = d;
		}

		if ( bestDist >= float.MaxValue * 0.5f ) return null;

		float maxDist = bestDist + tieSlack;
		GameObject firstBest = null;
		int eligible = 0;

		foreach ( var p in candidates )
		{
			if ( p is null || !p.IsValid ) continue;
			var cov = p.WorldPosition + Vector3.Up * 18f;
			if ( !Perception.HasLineOfSight( scene, cov, eyePos, ignoreNpc, enemyRoot, 36f ) ) continue;
			var d = ( p.WorldPosition - npcPos ).Length;
			if ( d > maxDist ) continue;

			firstBest ??= p;
			eligible++;
		}

		if ( eligible <= 0 || firstBest is null ) return null;
		if ( eligible == 1 ) return firstBest;

		int pickIdx = Math.Abs( varietySalt ) % eligible;
		int idx = 0;
		foreach ( var p in candidates )
		{
			if ( p is null || !p.IsValid ) continue;
			var cov = p.WorldPosition + Vector3.Up * 18f;
			if ( !Perception.HasLineOfSight( scene, cov, eyePos, ignoreNpc, enemyRoot, 36f ) ) continue;
			var d = ( p.WorldPosition - npcPos ).Length;
			if ( d > maxDist ) continue;
			if ( idx == pickIdx ) return p;
			idx++;
		}

		return firstBest;
	}
}
