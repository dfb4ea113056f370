/*
 * Checks, through the console host, that the hero's Damage and Death events reach their
 * subscribers in order, and that killing a mob plays its death visual before the mob is removed.
 * The first test records each event callback as a string in a list. The second test clones the
 * scene's ChildMob prefab, kills it, and ticks frames until the clone is gone.
 */
using Sandbox.Main.Prefabs.Game.Hero.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Mobs.Child.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Mobs.Shared.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Mobs.Shared.Visual.Animation;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Events;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Events.EventAttributes;
using Sandbox001.Example.Scenes;

namespace Sandbox001.Tests;

public class EventTests
{
	[Fact]
	public void HeroDamageAndDeathNotifyTheirSubscribersOnceEach()
	{
		Start.Load( GameScenes.Game );
		var hero = Game.ActiveScene.FindAllWithTag( "player" ).Single();
		var health = hero.Components.Get<HeroHealth>();
		var events = new List<string>();
		// The handler reads CurrentHealth when it runs. With the asserted list, the hero starts at
		// 500 and each hit is taken off before its handler runs: 500 - 30 gives 470, and the 470
		// hit brings him to 0.
		Action<object[]> onDamage = args => events.Add( $"damage {args.Single()} at {health.CurrentHealth}" );
		// Recording args.Length shows that Death is raised with no arguments ("death 0").
		Action<object[]> onDeath = args => events.Add( $"death {args.Length}" );
		EventSystem.subscribe<DamageAttribute>( hero, onDamage );
		EventSystem.subscribe<DeathAttribute>( hero, onDeath );

		health.damage( 30f );
		health.damage( 470f );
		EventSystem.unsubscribe<DamageAttribute>( hero, onDamage );
		EventSystem.unsubscribe<DeathAttribute>( hero, onDeath );

		// The body runs first; a lethal hit's Death comes from inside its Damage.
		Assert.Equal( ["damage 30 at 470", "death 0", "damage 470 at 0"], events );
	}

	[Fact]
	public void AMobsDeathPlaysItsDeathVisualWhichRemovesTheMob()
	{
		var host = Start.Load( GameScenes.Game );
		var prefab = Game.ActiveScene.GetAllObjects( false ).First( go => go.Name == "ChildMob" );
		// StartEnabled is set because the prefab is found with GetAllObjects(false) and the copy
		// must run.
		var mob = prefab.Clone( new CloneConfig { StartEnabled = true } );
		mob.WorldPosition = new Vector3( 800f, 800f, 0f );
		// Two frames let the clone start before it is damaged.
		host.Tick( 2 );

		// 1000 is far more than the mob's health, so this one hit kills it.
		mob.Components.Get<HealthEnemy>().damage( 1000f );
		Assert.True( mob.Components.Get<MobDeathVisual>().IsAnimatingDeath );
		Assert.False( mob.Components.Get<ChildMovement>( true ).Enabled );
		Assert.True( mob.IsValid );

		// The mob is still valid straight after the kill. Sixty frames give the death visual time
		// to finish and remove it.
		host.Tick( 60 );
		Assert.False( mob.IsValid );
	}
}
