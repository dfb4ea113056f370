using Sandbox.Main.Prefabs.Game.Mobs.Child.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Mobs.Flyer;
using Sandbox.Main.Prefabs.Game.Mobs.Hodun.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Mobs.Shared.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Mobs.Shared.Visual.Animation;
using Sandbox.Main.Prefabs.Game.Mobs.Spitter;
using Sandbox.Main.Prefabs.Game.Mobs.Weapons;
using Sandbox001.Example.Scenes;

namespace Sandbox001.Example.Prefabs;

/// <summary>The mobs' prefabs: disabled roots of the game scene, cloned by whoever spawns a mob.</summary>
public static class MobPrefabs
{
	/// <summary>The child: walks up to the hero and hurts him by touch.</summary>
	public static GameObject Child()
	{
		var mob = body<ChildMovement>( "ChildMob", 30f, 10, 5 );
		touch<ChildAttack>( mob, new Vector3( 160f, 160f, 60f ) );
		return mob;
	}

	/// <summary>The hodun: walks up to the hero and swipes him with the slash of its paw.</summary>
	public static GameObject Hodun()
	{
		var mob = body<HodunMovement>( "Hodun", 60f, 15, 10 );
		mob.Components.Create<HodunAttack>();
		var paw = GameScenes.Object( "Paw", mob ).Components.Create<Paw>();
		paw.TagAttack = ["player"];
		paw.SlashPrefab = WeaponPrefabs.Slash();
		return mob;
	}

	/// <summary>The flyer: hovers above the hero, then dashes over him, hurting him by touch on the way.</summary>
	public static GameObject Flyer()
	{
		var mob = body<FlyerMovement>( "Flyer", 20f, 10, 5 );
		mob.Components.Get<Rigidbody>( true ).Gravity = false;
		touch<MobTouchAttack>( mob, new Vector3( 80f, 80f, 80f ) );
		return mob;
	}

	/// <summary>The spitter: keeps its distance and spits acid at the hero.</summary>
	public static GameObject Spitter()
	{
		var mob = body<SpitterMovement>( "Spitter", 40f, 15, 10 );
		mob.Components.Create<SpitterAttack>();
		GameScenes.Object( "Mouth", mob ).Components.Create<FullAcidMouth>().AcidPrefab = WeaponPrefabs.Acid();
		return mob;
	}

	/// <summary>
	/// A mob's root: its body, its health with the damage and death visuals (on the object where the health's
	/// events are raised) and its movement; its visual state and sprites sit on a child, which they move.
	/// </summary>
	private static GameObject body<TMovement>( string name, float maxHealth, int heroPoints, int enemyPoints ) where TMovement : MobMovement, new()
	{
		var mob = GameScenes.Object( name, enabled: false );
		mob.Tags.Add( "mob" );
		mob.Components.Create<Rigidbody>();
		var box = mob.Components.Create<BoxCollider>();
		box.Center = new Vector3( 0f, 0f, 24f );
		box.Scale = new Vector3( 40f, 40f, 48f );
		var health = mob.Components.Create<HealthEnemy>();
		health.MaxHealth = maxHealth;
		health.PointsDeathForHero = heroPoints;
		health.PointsDeathForEnemies = enemyPoints;
		mob.Components.Create<TMovement>();
		mob.Components.Create<MobDamageVisual>();
		mob.Components.Create<MobDeathVisual>();

		var sprites = GameScenes.Object( "Visual", mob ).Components.Create<MobSpriteVisual>();
		sprites.MoveSprite = GameScenes.Sprite( $"{name}/move" );
		sprites.AttackSprite = GameScenes.Sprite( $"{name}/attack" );
		sprites.DeathSprite = GameScenes.Sprite( $"{name}/death" );
		return mob;
	}

	/// <summary>
	/// A child of the mob holding a trigger box and the touch attack that hurts the hero: the attack takes the
	/// first box collider of its own object as its trigger, so the body box stays on the root.
	/// </summary>
	private static void touch<TAttack>( GameObject mob, Vector3 size ) where TAttack : MobTouchAttack, new()
	{
		var touch = GameScenes.Object( "Touch", mob );
		var trigger = touch.Components.Create<BoxCollider>();
		trigger.IsTrigger = true;
		trigger.Center = new Vector3( 0f, 0f, 24f );
		trigger.Scale = size;
		touch.Components.Create<TAttack>().TagAttack = ["player"];
	}
}
