/*
 * Plays a match through the console host: the hero's points charge the boss button, the summoned
 * boss is moved, dashes and swings before his time limit ends him, crates spawn after a delay, and
 * ground chunks follow the hero. Each test loads the match with MatchPlay.Load, moves time on with
 * host.Tick, and sends input through host.Run and host.Execute.
 */
using Sandbox.Main.Prefabs.Game.Bosses.Bush.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Bosses.Shared.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Crate.BusinessLogic;
using Sandbox.Main.Prefabs.Game.GameState.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Hero.Visual.UI;
using GameMode = Sandbox.Main.Prefabs.Game.Match.Flow.BusinessLogic.GameMode;

namespace Sandbox001.Tests;

public class BossCrateWorldTests
{
	[Fact]
	public void AChargedSummonButtonBringsTheBossWhomThePlayerMovesDashesAndSwingsUntilHisTimeRunsOut()
	{
		var host = MatchPlay.Load( out var hero );
		var summoner = Start.Get<BossSummoner>();
		var mode = Start.Get<GameMode>();
		// Clicks the HUD's boss button the way a player would.
		void summon() => Start.Get<Hud>().Panel.Descendants.First( panel => panel.HasClass( "boss-button" ) ).Fire( "onclick" );

		var points = Start.Get<EnemyPoints>();
		points.BasePointsThreshold = 1000; // no enemy board in between
		// 299 points leave the button uncharged, so the first click summons nothing; one more
		// point, 300 in all, charges it.
		points.addPoints( 299 );
		host.Tick( 2 );
		summon();
		Assert.False( summoner.IsBossActive );
		points.addPoints( 1 );
		host.Tick( 2 );
		// Shortened before the summon, so the boss's time runs out within this test.
		summoner.BossTimeLimit = 3f;
		summon();
		var boss = Assert.Single( Game.ActiveScene.FindAllWithTag( "boss" ) );
		Assert.True( mode.IsBossMode );
		host.Tick( 60 ); // the boss's weapon is ready

		var movement = boss.Components.Get<BushBossMovement>();
		var start = boss.WorldPosition;
		host.Run( "hold Forward", "tick 30", "release Forward" );
		// Thirty ticks of holding Forward move the boss more than 50 units along x.
		Assert.True( boss.WorldPosition.x - start.x > 50f );
		host.Run( "press Jump" );
		Assert.True( movement.IsDashing );
		Assert.True( movement.IsDashRecharging );
		host.Tick( 1 );
		Assert.NotNull( ConsoleHost.FindPanel( "boss-dash-fill" ) );
		// Once the recharge ends the movement reports that the dash is ready again.
		host.Tick( 50 );
		Assert.False( movement.IsDashRecharging );

		// A point 100 units off the boss along y, turned into screen coordinates so the mouse
		// command can aim there.
		var screen = Game.ActiveScene.Camera.PointToScreenNormal( boss.WorldPosition + new Vector3( 0f, 100f, 0f ) );
		host.Execute( $"mouse {screen.x * Screen.Width} {screen.y * Screen.Height}" );
		host.Run( "press Attack1", "tick 10" );
		// The slash is found by its root, so it has to be a child of the boss object.
		Assert.Contains( Game.ActiveScene.GetAllObjects( true ), go => go.Name == "Slash" && go.Root == boss );

		host.Tick( 60 );
		// The time limit ends the boss through his health component, and the match goes back to
		// attack mode.
		Assert.True( boss.Components.Get<BushBossHealth>().IsDead );
		Assert.False( summoner.IsBossActive );
		Assert.True( mode.IsAttackMode );
		host.Tick( 120 );
		// The dead boss object is only destroyed after a delay.
		Assert.False( boss.IsValid );
	}

	[Fact]
	public void CratesSpawnAroundTheHeroAfterTheFirstDelay()
	{
		var host = MatchPlay.Load( out var hero );
		Start.Get<CrateSpawner>().Enabled = true;
		// After 200 ticks there is still no crate; the first one appears within the next 60.
		host.Tick( 200 );
		Assert.Empty( Game.ActiveScene.FindAllWithTag( "crate" ) );
		host.Tick( 60 );
		var crate = Assert.Single( Game.ActiveScene.FindAllWithTag( "crate" ) );
		// Distance measured on the ground plane only, ignoring height.
		Assert.InRange( (crate.WorldPosition - hero.WorldPosition).WithZ( 0f ).Length, 200f, 600f );
	}

	[Fact]
	public void TheWorldBuildsChunksAroundTheHeroAndLoadsNewOnesAsHeMoves()
	{
		var host = MatchPlay.Load( out var hero );
		List<string> chunks() => Game.ActiveScene.GetAllObjects( true ).Select( go => go.Name ).Where( name => name.StartsWith( "Ground_" ) ).ToList();
		// The world builds 81 chunks around the hero at the start.
		Assert.Equal( 81, chunks().Count );

		hero.WorldPosition = new Vector3( 5200f, 0f, 0f );
		host.Tick( 15 );
		// After the hero moves 5200 units along x, the count stays at 81 but the set shifts:
		// Ground_9_0 is built and Ground_0_0 is gone.
		Assert.Equal( 81, chunks().Count );
		Assert.Contains( "Ground_9_0", chunks() );
		Assert.DoesNotContain( "Ground_0_0", chunks() );
	}
}
