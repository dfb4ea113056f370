using Sandbox;

/// <summary>
/// Racine du train d’équipe (spawn gare). À la destruction, le host efface <see cref="GameManager.SyncedTrain"/> si c’était ce GO.
/// </summary>
public sealed class TeamTrain : Component
{
	/// <summary>Remonte jusqu’à la racine porteuse de <see cref="TeamTrain"/>.</summary>
	public static GameObject ResolveTeamTrainRoot( GameObject start )
	{
		if ( start == null || !start.IsValid )
			return null;

		for ( var go = start; go != null; go = go.Parent )
		{
			if ( go.Components.Get<TeamTrain>() != null )
				return go;
		}

		return null;
	}

	/// <summary>
	/// Même convoi d’équipe malgré des handles <see cref="GameObject"/> distincts côté client (sync / proxy).
	/// </summary>
	public static bool SameTeamTrainRoot( GameObject a, GameObject b )
	{
		if ( a == null || !a.IsValid || b == null || !b.IsValid )
			return false;
		if ( a == b )
			return true;

		var ra = ResolveTeamTrainRoot( a );
		var rb = ResolveTeamTrainRoot( b );
		if ( ra == null || rb == null )
			return false;
		if ( ra == rb )
			return true;

		var gm = GameManager.FindInScene( ra.Scene ) ?? GameManager.FindInScene( rb.Scene );
		var canon = gm?.GetActiveTrainRoot();
		if ( canon == null || !canon.IsValid )
			return false;

		var ax = ra == canon;
		var ay = rb == canon;
		if ( ax && ay )
			return true;

		return (ax || ay)
			&& ra.Components.Get<TeamTrain>() != null
			&& rb.Components.Get<TeamTrain>() != null;
	}

	protected override void OnDestroy()
	{
		if ( GameNetworkAuthority.IsOfflineOrHost && GameObject != null && Game.ActiveScene != null )
		{
			foreach ( var gmComp in Game.ActiveScene.GetAllComponents<GameManager>() )
				gmComp.TryClearTrainIfMatches( GameObject );
		}

		base.OnDestroy();
	}
}
