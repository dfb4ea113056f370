using Sandbox.Main.Prefabs.Game.GameState.BusinessLogic.Upgrades;
using Sandbox.Main.Prefabs.Game.GameState.Controller.Input;
using Sandbox.Main.Prefabs.Game.GameState.Visual.UI;
using Sandbox.Main.Prefabs.Game.Hero.Visual.UI;
using Sandbox.Main.Prefabs.Game.Hummer.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Hummer.Controller.Input;
using Sandbox.Main.Prefabs.Game.Hummer.Visual.Effects;
using Sandbox.Main.Prefabs.Game.Mobs.Shared.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Mobs.Spawner.BusinessLogic;
using Sandbox001.Example.Prefabs;

namespace Sandbox001.Example.Scenes;

public sealed partial class GameScene
{
	/// <summary>
	/// The match at play: the mob spawner with the four mobs (one unlocked at first) and the cocoon they drop,
	/// the mob upgrades' target mobs, the enemy board and its click gate, the hero's upgrade board, and the
	/// hammer the player strikes cocoons with.
	/// </summary>
	partial void addMatchPlay()
	{
		var hodun = MobPrefabs.Hodun();
		var flyer = MobPrefabs.Flyer();
		var spitter = MobPrefabs.Spitter();
		var cocoon = CocoonPrefabs.Cocoon();
		List<GameObject> mobs = [ChildMobPrefab, hodun, flyer, spitter];
		foreach ( var mob in mobs )
			mob.Components.Get<HealthEnemy>( true ).CocoonPrefab = cocoon;
		Spawners.Components.Create<MobSpawner>().MobPrefabs = mobs;
		Enemy.Components.Get<HodunUpgrade>().TargetMob = hodun;
		Enemy.Components.Get<FlyerUpgrade>().TargetMob = flyer;
		Enemy.Components.Get<SpitterUpgrade>().TargetMob = spitter;

		Enemy.Components.Create<EnemyBoardInputController>();
		GameScenes.Object( "EnemyBoard" ).Components.Create<EnemyBoardHud>();

		GameScenes.Object( "HeroBoard", Hero ).Components.Create<HeroBoardHud>();

		var hammer = GameScenes.Object( "Hummer" );
		hammer.Components.Create<Hummer>().HitRadius = 100f;
		hammer.Components.Create<HummerInputController>();
		hammer.Components.Create<HummerAutoStrike>();
		hammer.Components.Create<HummerStrikeRingVisual>();
	}
}
