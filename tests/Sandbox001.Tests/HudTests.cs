/*
 * Loads the game scene and checks that the HUD views mirror the game state. It covers the hero's
 * and the enemy's bars and levels, the upgrade tooltips, the boss fight's time bar and damage
 * numbers, and a camera that follows the boss during a fight and the hero otherwise. Bar values
 * are read from the views' non-public properties through Views.Shown. Texts come from labels found
 * by panel class.
 */
using Sandbox.Main.Prefabs.Game.Bosses.Shared.BusinessLogic;
using Sandbox.Main.Prefabs.Game.GameState.BusinessLogic;
using Sandbox.Main.Prefabs.Game.GameState.Visual.UI;
using Sandbox.Main.Prefabs.Game.Hero.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Hero.Visual.UI;
using Sandbox001.Example.Scenes;

namespace Sandbox001.Tests;

public class HudTests
{
	[Fact]
	public void TheHudShowsBothSidesAndFollowsTheirData()
	{
		var host = Start.Load( GameScenes.Game );
		var hud = Start.Get<Hud>();
		var hero = Game.ActiveScene.FindAllWithTag( "player" ).Single();
		var enemy = Start.Get<EnemyState>();
		// Taking 150 from the hero's 500 leaves 70%, the first of the asserted percentages. Both
		// points bars are filled to 100.
		hero.Components.Get<HeroHealth>().damage( 150f );
		hero.Components.Get<HeroProgression>().debugFillPointsBar();
		enemy.debugFillPointsBar();
		host.Tick( 1 );
		Assert.Equal( [70, 100, 100], new[] { "HealthPercent", "PointsPercent", "EnemyPointsPercent" }.Select( bar => Views.Shown<int>( hud, bar ) ) );
		Assert.Equal( "LVL 0", Views.Text( hud, "level" ) );

		host.Tick( 30 ); // the enemy board's click settle time
		// select(0) returns true once the board accepts the click. With the enemy's bar then
		// spent, EnemyPointsPercent reads 0.
		Assert.True( enemy.select( 0 ) );
		hero.Components.Get<HeroProgression>().debugApplyUpgrade( "heal" );
		host.Tick( 1 );
		Assert.Equal( "LVL 1", Views.Text( hud, "enemy-level" ) );
		Assert.Equal( 0, Views.Shown<int>( hud, "EnemyPointsPercent" ) );
		Assert.Equal( "1/5", Views.Text( Start.Get<HeroAcquiredUpgradesHud>(), "tooltip-level" ) );
		Assert.StartsWith( "1/", Views.Text( Start.Get<EnemyAcquiredUpgradesHud>(), "tooltip-level" ) );

		// A boss fight turns the charge bar into the fight's time bar and hides the summon button.
		var summoner = Start.Get<BossSummoner>();
		// Filling the charge to Capacity first lets summon start the fight.
		summoner.addCharge( summoner.Capacity );
		summoner.summon();
		host.Tick( 1 );
		// The bar width is read as a formatted string, "100.0" at the start of the fight.
		Assert.Equal( "100.0", Views.Shown<string>( hud, "BossBarWidth" ) );
		Assert.DoesNotContain( hud.Panel.Descendants, panel => panel.HasClass( "boss-button" ) );

		// Only the boss's hits on the hero make damage numbers, which fade away.
		var numbers = Start.Get<HeroBossDamageNumbersHud>();
		// This hit comes from the hero himself, so only the 25 from the boss's FocusTarget shows,
		// as "-25".
		hero.Components.Get<HeroHealth>().damage( 5f, hero );
		hero.Components.Get<HeroHealth>().damage( 25f, summoner.FocusTarget );
		host.Tick( 1 );
		Assert.Equal( "-25", Views.Text( numbers, "damage-number" ) );
		// After 90 frames every number has faded and been removed.
		host.Tick( 90 );
		Assert.Empty( numbers.Panel.Children );
	}

	[Fact]
	public void TheCameraFollowsTheBossDuringAFightAndTheHeroOtherwise()
	{
		var host = Start.Load( GameScenes.Game );
		var camera = Game.ActiveScene.Camera.GameObject;
		var hero = Game.ActiveScene.FindAllWithTag( "player" ).Single();
		// The offset is taken at load, before the hero moves. Following means being within 10
		// units of the target's position plus that offset.
		var offset = camera.WorldPosition - hero.WorldPosition;
		bool follows( GameObject target ) => (camera.WorldPosition - (target.WorldPosition + offset)).Length < 10f;

		host.Tick( 90 ); // the hero's startup delay, after which his walk can be stopped
		hero.Components.Get<HeroMovement>().stopWalk();
		// The hero jumps 300 by 200 units, and 120 frames let the camera catch up.
		hero.WorldPosition += new Vector3( 300f, 200f, 0f );
		host.Tick( 120 );
		Assert.True( follows( hero ) );

		var summoner = Start.Get<BossSummoner>();
		summoner.addCharge( summoner.Capacity );
		summoner.summon();
		host.Tick( 120 );
		// The boss's FocusTarget is far enough from the hero that the camera cannot follow both.
		Assert.True( follows( summoner.FocusTarget ) );
		Assert.False( follows( hero ) );
	}
}
