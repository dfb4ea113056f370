using Sandbox.Main.Prefabs.Game.Bosses.Bush.BusinessLogic;
using Sandbox001.Example.Scenes;

namespace Sandbox001.Example.Prefabs;

/// <summary>The bosses' prefabs: disabled roots of the game scene, cloned by the boss summoner.</summary>
public static class BossPrefabs
{
	/// <summary>The bush boss: its health (whose death ends the fight) and its movement.</summary>
	public static GameObject Bush()
	{
		var boss = GameScenes.Object( "BushBoss", enabled: false );
		boss.Tags.Add( "boss" );
		var box = boss.Components.Create<BoxCollider>();
		box.Center = new Vector3( 0f, 0f, 50f );
		box.Scale = new Vector3( 80f, 80f, 100f );
		boss.Components.Create<BushBossHealth>().MaxHealth = 500f;
		boss.Components.Create<BushBossMovement>();
		return boss;
	}
}
