using Sandbox003.Example.Prefabs;

namespace Sandbox003.Example.Scenes;

public static partial class WorldScene
{
	/// <summary>The soldiers' camp, south of the station, out of sight of the player's start.</summary>
	public static readonly Vector3 CampPosition = new( 0f, -3000f, 0f );

	/// <summary>
	/// A soldier patrolling between two posts of the camp, with crates and cover points beside them, the camp's spawn
	/// director (a wave of the same soldiers on start), a wolf to the east and a herd of deer to the west.
	/// </summary>
	private static void BuildNpcs()
	{
		var soldier = NpcPrefabs.HumanSoldier();
		soldier.Components.Get<HumanNpcBrain>( true ).PatrolWaypoints =
		[
			GameScenes.Object( "Post_0", position: CampPosition + new Vector3( -400f, 0f, 0f ) ),
			GameScenes.Object( "Post_1", position: CampPosition + new Vector3( 400f, 0f, 0f ) ),
		];
		soldier.Clone( CampPosition, Rotation.Identity );

		foreach ( var x in new[] { -250f, 250f } )
		{
			var crate = GameScenes.Object( "Crate", position: CampPosition + new Vector3( x, 250f, 0f ) );
			GameScenes.Collider( crate, new Vector3( 40f, 40f, 40f ), new Vector3( 0f, 0f, 20f ) );
			GameScenes.Model( crate, new Color( 0.5f, 0.35f, 0.2f ) );
			GameScenes.Object( "CoverPoint", crate, new Vector3( 40f, 0f, 0f ) ).Components.Create<CoverPoint>();
		}

		var director = GameScenes.Object( "SpawnDirector", position: CampPosition + new Vector3( 0f, -700f, 0f ) )
			.Components.Create<AiEnemySpawnDirector>();
		director.EnemyPrefab = soldier;
		director.SpawnCount = 2;

		NpcPrefabs.Wolf().Clone( CampPosition + new Vector3( 2500f, 0f, 0f ), Rotation.Identity );
		var deer = NpcPrefabs.Deer();
		for ( var i = 0; i < 2; i++ )
			deer.Clone( CampPosition + new Vector3( -2500f + i * 80f, i * 60f, 0f ), Rotation.Identity );
	}
}
