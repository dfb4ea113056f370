using Sandbox.Main.Prefabs.Game.Bosses.Shared.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Console.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Console.Controller;
using Sandbox.Main.Prefabs.Game.Console.Visual.UI;
using Sandbox.Main.Prefabs.Game.Crate.BusinessLogic;
using Sandbox.Main.Prefabs.Game.GameState.BusinessLogic;
using Sandbox.Main.Prefabs.Game.GameState.BusinessLogic.Upgrades;
using Sandbox.Main.Prefabs.Game.Hero.Visual.Audio;
using Sandbox.Main.Prefabs.Game.Match.Flow.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;
using Sandbox.World;
using Sandbox001.Example.Prefabs;

namespace Sandbox001.Example.Scenes;

/// <summary>
/// The match: the hero walks and fights on his own while the player plays the enemy side. The parts
/// built here are the camera, the hero, the match flow, the enemy side with its upgrades, the boss
/// summoner and crate spawner, the world and the debug console; the partial methods let later parts add
/// their objects from their own files.
/// </summary>
public sealed partial class GameScene
{
	public GameObject Camera { get; private set; }
	public GameObject Hero { get; private set; }
	public GameObject Match { get; private set; }
	public GameObject Enemy { get; private set; }
	public GameObject Spawners { get; private set; }
	public GameObject ChildMobPrefab { get; private set; }

	public static void Build( Scene scene ) => new GameScene().build();

	private void build()
	{
		buildHero();

		// The camera sits under the hero: the lose cutscene glides it back to this pose under him.
		Camera = GameScenes.Object( "Camera", Hero );
		Camera.LocalPosition = new Vector3( -600f, 0f, 800f );
		Camera.LocalRotation = Rotation.LookAt( -Camera.LocalPosition );
		Camera.Components.Create<CameraComponent>();

		Match = GameScenes.Object( "Match" );
		var game = Match.Components.Create<Sandbox.Main.Prefabs.Game.Match.Flow.BusinessLogic.Game>();
		game.WinScene = GameScenes.Menu;
		game.LoseScene = GameScenes.Menu;
		Match.Components.Create<GameMode>();
		Match.Components.Create<TaggedHealthDamager>();

		ChildMobPrefab = MobPrefabs.Child();

		// Every enemy upgrade sits on the object of EnemyState, which offers them on its board.
		Enemy = GameScenes.Object( "Enemy" );
		Enemy.Components.Create<EnemyPoints>();
		Enemy.Components.Create<EnemyState>();
		Enemy.Components.Create<UnlockEnemyUpgrade>();
		Enemy.Components.Create<ChildUpgrade>().TargetMob = ChildMobPrefab;
		Enemy.Components.Create<HodunUpgrade>();
		Enemy.Components.Create<FlyerUpgrade>();
		Enemy.Components.Create<SpitterUpgrade>();
		Enemy.Components.Create<EnemyDamageUpgrade>();
		Enemy.Components.Create<EnemyHealthUpgrade>();
		Enemy.Components.Create<SpawnRateUpgrade>();
		Enemy.Components.Create<MaxEnemiesUpgrade>();
		Enemy.Components.Create<EnemyPointsMultiplierUpgrade>();
		Enemy.Components.Create<CocoonSpawnChanceUpgrade>();
		Enemy.Components.Create<CocoonHealthUpgrade>();
		Enemy.Components.Create<HummerUpgrade>();
		Enemy.Components.Create<AutoHammerUpgrade>();
		Enemy.Components.Create<BossUpgrade>();

		Spawners = GameScenes.Object( "Spawners" );
		Spawners.Components.Create<CrateSpawner>().CratePrefab = CratePrefabs.Crate();
		Spawners.Components.Create<BossSummoner>().BossPrefab = BossPrefabs.Bush();
		Spawners.Components.Create<BossSummonSound>().DamageSoundValue = GameScenes.Sound( "boss_summon" );
		Spawners.Components.Create<InfiniteWorldGenerator>().Player = Hero;

		var console = GameScenes.Object( "Console" );
		console.Components.Create<ScreenPanel>();
		console.Components.Create<DebugConsoleState>();
		console.Components.Create<DebugConsoleController>();
		console.Components.Create<DebugConsolePanel>();

		GameScenes.Object( "Music" ).Components.Create<LoopMusic>().Music = GameScenes.Sound( "music" );

		addMatchPlay();
		addMatchEnd();
	}

	/// <summary>The match's own play: spawners, hammer, bosses and crates at work (added in its own file).</summary>
	partial void addMatchPlay();

	/// <summary>The match's end and its screens: timer, cutscenes, pause menu, HUD (added in its own file).</summary>
	partial void addMatchEnd();
}
