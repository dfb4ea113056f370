using Sandbox.Main.Prefabs.Game.Bosses.Bush.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Bosses.Bush.Controller.Input;
using Sandbox.Main.Prefabs.Game.Bosses.Shared.Visual.Animation;
using Sandbox.Main.Prefabs.Game.Mobs.Weapons;
using Sandbox001.Example.Scenes;

namespace Sandbox001.Example.Prefabs;

/// <summary>The bosses' prefabs: disabled roots of the game scene, cloned by the boss summoner.</summary>
public static class BossPrefabs
{
	/// <summary>
	/// The bush boss, played by the player: its health (whose death ends the fight), its movement and dash,
	/// its slash toward the mouse, the input that drives them and its visuals (the sprites and the visual
	/// state they read on a child, which they move).
	/// </summary>
	public static GameObject Bush()
	{
		var boss = GameScenes.Object( "BushBoss", enabled: false );
		boss.Tags.Add( "boss" );
		var box = boss.Components.Create<BoxCollider>();
		box.Center = new Vector3( 0f, 0f, 50f );
		box.Scale = new Vector3( 80f, 80f, 100f );
		boss.Components.Create<BushBossHealth>().MaxHealth = 500f;
		boss.Components.Create<BushBossMovement>();
		boss.Components.Create<BushBossAttack>();
		boss.Components.Create<BushBossInputController>();
		var sprites = GameScenes.Object( "Visual", boss ).Components.Create<BossSpriteVisual>();
		sprites.IdleSprite = GameScenes.Sprite( "boss/idle" );
		sprites.WalkSprite = GameScenes.Sprite( "boss/walk" );
		sprites.DashSprite = GameScenes.Sprite( "boss/dash" );
		sprites.AttackSprite = GameScenes.Sprite( "boss/attack" );
		sprites.DeathSprite = GameScenes.Sprite( "boss/death" );
		boss.Components.Create<BossDamageVisual>().ParticleSprite = GameScenes.Sprite( "boss/hit" );
		boss.Components.Create<BossDeathVisual>();

		var claws = GameScenes.Object( "Claws", boss ).Components.Create<SlashAttack>();
		claws.TagAttack = ["player", "cocoon"];
		claws.AttackPower = 25f;
		claws.SlashPrefab = WeaponPrefabs.Slash();
		return boss;
	}
}
