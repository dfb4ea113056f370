using Sandbox;

/// <summary>
/// Point de spawn joueur sur le train (descendants du root répliqué).
/// <see cref="GameManager"/> choisit ces positions en priorité quand <see cref="GameManager.SyncedTrain"/> est défini.
/// </summary>
[Title( "Train Player Spawn" ), Description( "Point de spawn joueur sur le train (descendants du root répliqué). <span style=\"color: #4EC9B0;\">GameManager</span> choisit ces positions en priorité quand <span style=\"color: #4EC9B0;\">GameManager</span>.<span style=\"color: #DCDCDC;\">SyncedTrain</span> est défini." )]
public sealed class TrainPlayerSpawnPoint : Component
{
	[Property, Description( "Ordre croissant pour le round-robin (0 = premier joueur)." )]
	public int SpawnOrder { get; set; } = 0;
}
