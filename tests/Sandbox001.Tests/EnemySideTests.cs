/*
 * Checks the enemy side of a match. The hammer and the auto-hammer strike cocoons for enemy
 * points, and a cocoon is invulnerable after its drop and expires after its lifetime. A boss hit
 * counts on a cocoon but doesn't make it hop. The enemy board opens at a points threshold and
 * locks while the player keeps clicking, and each enemy upgrade changes a value. DropCocoon turns
 * off the hero's attack, so only the strikes under test touch the cocoons.
 */
using Sandbox.Main.Prefabs.Game.Bosses.Shared.BusinessLogic;
using Sandbox.Main.Prefabs.Game.GameState.BusinessLogic;
using Sandbox.Main.Prefabs.Game.GameState.BusinessLogic.Interfaces.InterfacesData;
using Sandbox.Main.Prefabs.Game.GameState.Controller.Input;
using Sandbox.Main.Prefabs.Game.GameState.Visual.UI;
using Sandbox.Main.Prefabs.Game.Hero.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Hummer.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Mobs.Cocoon.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Mobs.Cocoon.Visual.Effects;
using Sandbox.Main.Prefabs.Game.Mobs.Shared.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Mobs.Spawner.BusinessLogic;
using Sandbox001.Example.Scenes;

namespace Sandbox001.Tests;

public class EnemySideTests
{
	/// <summary>A cocoon holding 5 enemy points, dropped at <paramref name="offset"/> from the hero, whom it is kept from.</summary>
	private static Cocoon DropCocoon( GameObject hero, Vector3 offset )
	{
		hero.Components.Get<HeroAttack>( true ).Enabled = false;
		// setup(5) is the cocoon's reward: breaking it adds those 5 enemy points.
		var cocoon = MatchPlay.Spawn( "Cocoon", hero, offset ).Components.Get<Cocoon>();
		cocoon.setup( 5 );
		return cocoon;
	}

	[Fact]
	public void AHammerStrikeAtTheMouseHitsTheCocoonsInItsReachWhichBreakForEnemyPoints()
	{
		var host = MatchPlay.Load( out var hero );
		var near = DropCocoon( hero, new Vector3( 300f, 0f, 0f ) );
		var far = DropCocoon( hero, new Vector3( 300f, 400f, 0f ) );
		// A strike only lands once the cocoons have settled.
		host.Tick( 60 ); // the cocoons have popped out and landed

		var screen = Game.ActiveScene.Camera.PointToScreenNormal( near.WorldPosition );
		host.Execute( $"mouse {screen.x * Screen.Width} {screen.y * Screen.Height}" );
		// Two clicks five ticks apart give two strikes on the near cocoon; the far one, 400 units
		// further along y, is out of reach.
		host.Run( "press Attack1", "tick 5", "press Attack1" );
		Assert.Equal( 2, near.ClickCount );
		Assert.Equal( 0, far.ClickCount );
		Assert.Equal( 2, Start.Get<Hummer>().StrikeSequence );

		host.Run( "tick 5", "press Attack1" );
		// The third strike breaks the cocoon, and its 5 points go to the enemy side.
		Assert.False( near.IsValid );
		Assert.Equal( 5, Start.Get<EnemyPoints>().Points );
	}

	[Fact]
	public void ACocoonIsInvulnerableJustAfterItsDropAndExpiresAfterItsLifetimeWithoutPoints()
	{
		var host = MatchPlay.Load( out var hero );
		var cocoon = DropCocoon( hero, new Vector3( 300f, 0f, 0f ) );
		cocoon.Lifetime = 1f;
		var health = cocoon.Components.Get<HealthCocoon>();
		host.Tick( 1 );

		// One tick after the drop the cocoon ignores damage, so health stays at 20; 40 ticks later
		// the same 5 damage takes it to 15.
		health.damage( 5f );
		Assert.Equal( 20f, health.CurrentHealth );
		host.Tick( 40 );
		health.damage( 5f );
		Assert.Equal( 15f, health.CurrentHealth );

		host.Tick( 120 );
		Assert.False( cocoon.IsValid );
		// Running out of lifetime gives no points, unlike breaking.
		Assert.Equal( 0, Start.Get<EnemyPoints>().Points );
	}

	[Fact]
	public void ABossHitCountsOnACocoonButOnlyTheHammerMakesItHop()
	{
		var host = MatchPlay.Load( out var hero );
		var cocoon = DropCocoon( hero, new Vector3( 300f, 0f, 0f ) );
		host.Tick( 60 );
		var visual = cocoon.Components.GetInDescendantsOrSelf<CocoonHitBounceVisual>();
		var rest = visual.LocalPosition;
		var boss = new GameObject( true, "Boss" );
		boss.Tags.Add( "boss" );

		// Passing an object tagged "boss" as the source marks the hit as the boss's.
		cocoon.Components.Get<HealthCocoon>().damage( 1f, boss );
		host.Tick( 3 );
		// The boss's hit counts, but the visual stays at rest.
		Assert.Equal( (1, rest), (cocoon.ClickCount, visual.LocalPosition) );

		var screen = Game.ActiveScene.Camera.PointToScreenNormal( cocoon.WorldPosition );
		host.Execute( $"mouse {screen.x * Screen.Width} {screen.y * Screen.Height}" );
		host.Run( "press Attack1", "tick 3" );
		Assert.Equal( 2, cocoon.ClickCount );
		// The hammer strike lifts the visual above its rest height.
		Assert.True( visual.LocalPosition.z > rest.z );
	}

	[Fact]
	public void TheEnemyBoardOpensAtTheThresholdStaysLockedWhileClickedAndTakesAChoiceOnceSettled()
	{
		var host = MatchPlay.Load( out _ );
		var state = Start.Get<EnemyState>();
		var gate = Start.Get<EnemyBoardInputController>();
		void choose() => Start.Get<EnemyBoardHud>().Panel.Descendants.First( panel => panel.HasClass( "upgrade" ) ).Fire( "onclick" );

		// 49 points don't open the board; the 50th point does, with three options.
		Start.Get<EnemyPoints>().addPoints( 49 );
		host.Tick( 2 );
		Assert.False( state.HasBoard );
		Start.Get<EnemyPoints>().addPoints( 1 );
		host.Tick( 2 );
		Assert.True( state.HasBoard );
		Assert.Equal( 3, state.Options.Count );

		for ( var click = 0; click < 10; click++ )
			host.Run( "press Attack1" );
		// Ten quick clicks lock choosing, so the board stays open through this choice.
		Assert.False( gate.CanSelect );
		choose();
		Assert.True( state.HasBoard );

		// After 25 ticks without clicks choosing works again.
		host.Tick( 25 );
		Assert.True( gate.CanSelect );
		choose();
		Assert.False( state.HasBoard );
		Assert.Equal( 1, state.debugGetUpgrades().Sum( upgrade => upgrade.Level ) );
		// One level is bought and the next threshold rises from 50 to 75.
		Assert.Equal( 75, Start.Get<EnemyPoints>().CurrentThreshold );
	}

	[Fact]
	public void EachKindOfEnemyUpgradeChangesWhatItNames()
	{
		var host = Start.Load( GameScenes.Game );
		host.Tick( 130 ); // the first child has spawned
		var child = Game.ActiveScene.FindAllWithTag( "mob" ).First();
		var spawner = Start.Get<MobSpawner>();
		var points = Start.Get<EnemyPoints>();
		var summoner = Start.Get<BossSummoner>();
		var hummer = Start.Get<Hummer>();
		var state = Start.Get<EnemyState>();
		// Resets the points and adds 10, so only the multiplier decides the result.
		float pointsFor10()
		{
			points.resetPoints();
			points.addPoints( 10 );
			return points.Points;
		}
		// Each probe reads the value its upgrade should change; an upgrade passes when one
		// application changes its probe's value.
		var probes = new Dictionary<string, Func<float>>
		{
			["UnlockEnemy"] = () => spawner.MobPrefabs.Count( spawner.isUnlocked ),
			["ChildUpgrade"] = () => child.Components.Get<MobTouchAttack>( FindMode.EverythingInSelfAndDescendants ).AttackInterval,
			["EnemyDamage"] = () => child.Components.Get<MobTouchAttack>( FindMode.EverythingInSelfAndDescendants ).AttackPower,
			["EnemyHealth"] = () => child.Components.Get<HealthEnemy>().MaxHealth,
			["SpawnRate"] = () => spawner.SpawnInterval,
			["MaxEnemies"] = () => spawner.MaxAliveMobs,
			["EnemyPointsMultiplier"] = pointsFor10,
			["CocoonSpawnChance"] = () => spawner.CocoonSpawnChance,
			["CocoonHealth"] = () => spawner.CocoonClicksBonus,
			["Hummer"] = () => hummer.HitRadius,
			["AutoHammer"] = () => Game.ActiveScene.GetAllComponents<IAutoHammerStrikeData>().Single().IsActive ? 1f : 0f,
			["Boss"] = () => summoner.BossTimeLimit,
		};

		foreach ( var (name, probe) in probes )
		{
			var before = probe();
			// The upgrade's name is the assert message, so a failure shows which upgrade it was.
			Assert.True( state.debugApplyUpgrade( name ), name );
			Assert.NotEqual( before, probe() );
		}
	}

	[Fact]
	public void TheAutoHammerStrikesTheNearestCocoonAtItsInterval()
	{
		var host = MatchPlay.Load( out var hero );
		// The near cocoon is 50 units away and the far one 380.
		var near = DropCocoon( hero, new Vector3( 50f, 0f, 0f ) );
		var far = DropCocoon( hero, new Vector3( 0f, 380f, 0f ) );
		host.Tick( 60 );
		Assert.Equal( 0, near.ClickCount );

		Start.Get<EnemyState>().debugApplyUpgrade( "AutoHammer" );
		host.Tick( 2 );
		// The first strike comes two ticks after the upgrade, on the nearest cocoon.
		Assert.Equal( 1, near.ClickCount );
		host.Tick( 50 );
		Assert.Equal( 1, near.ClickCount );
		host.Tick( 15 );
		// No strike in the next 50 ticks, then a second within 15 more, again on the near cocoon
		// only.
		Assert.Equal( 2, near.ClickCount );
		Assert.Equal( 0, far.ClickCount );
	}
}
