using Sandbox.Main.Prefabs.Game.Mobs.Child.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Mobs.Shared.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Mobs.Shared.Visual.Animation;
using Sandbox001.Example.Scenes;

namespace Sandbox001.Example.Prefabs;

/// <summary>The mobs' prefabs: disabled roots of the game scene, cloned by whoever spawns a mob.</summary>
public static class MobPrefabs
{
	/// <summary>
	/// The child: walks up to the hero and hurts him by touch. Its health, visuals and death visual sit on
	/// the root, where the Death event of its health is raised; the touch trigger is a child.
	/// </summary>
	public static GameObject Child()
	{
		var mob = GameScenes.Object( "ChildMob", enabled: false );
		mob.Tags.Add( "mob" );
		mob.Components.Create<Rigidbody>();
		var body = mob.Components.Create<BoxCollider>();
		body.Center = new Vector3( 0f, 0f, 24f );
		body.Scale = new Vector3( 40f, 40f, 48f );
		var health = mob.Components.Create<HealthEnemy>();
		health.MaxHealth = 30f;
		health.PointsDeathForHero = 10;
		health.PointsDeathForEnemies = 5;
		mob.Components.Create<ChildMovement>();
		mob.Components.Create<MobVisualState>();
		var sprites = mob.Components.Create<MobSpriteVisual>();
		sprites.MoveSprite = GameScenes.Sprite( "child/move" );
		sprites.AttackSprite = GameScenes.Sprite( "child/attack" );
		sprites.DeathSprite = GameScenes.Sprite( "child/death" );
		mob.Components.Create<MobDamageVisual>();
		mob.Components.Create<MobDeathVisual>();

		var touch = GameScenes.Object( "Touch", mob );
		var trigger = touch.Components.Create<BoxCollider>();
		trigger.IsTrigger = true;
		trigger.Scale = new Vector3( 80f, 80f, 60f );
		touch.Components.Create<ChildAttack>().TagAttack = ["player"];
		return mob;
	}
}
