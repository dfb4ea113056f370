/*
 * Plays short stretches of the match and checks the hero's walking and dashing, his slashes, crate
 * healing, each mob kind's approach and hits, mob spawning, kill rewards and the upgrade board.
 * Nine of the ten tests start from MatchPlay.Load, where spawners are off and the hero stands
 * still. They then spawn prefabs at offsets from the hero, force a case through public fields such
 * as DashChance or SpawnInterval, tick frames, and assert on component state.
 */
using Sandbox.Main.Prefabs.Game.Hero.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Hero.Visual.UI;
using Sandbox.Main.Prefabs.Game.Mobs.Shared.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Mobs.Spawner.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;
using Sandbox001.Example.Scenes;

namespace Sandbox001.Tests;

public class HeroAndMobTests
{
	[Fact]
	public void TheHeroWalksIdlesTurnsAndDashes()
	{
		var host = MatchPlay.Load( out var hero );
		var movement = hero.Components.Get<HeroMovement>();
		var state = hero.Components.Get<HeroVisualState>( FindMode.EverythingInSelfAndDescendants );
		var start = hero.WorldPosition;
		movement.resumeWalk();

		var idle = 0;
		var directions = new HashSet<(int, int)>();
		// A frame counts as idle when the visual state is not moving. A direction is recorded only
		// for frames faster than 90% of WalkSpeed, rounded to quarter steps so that nearby
		// headings share one key: a normal of (0.71, 0.71) becomes (3, 3).
		for ( var frame = 0; frame < 600; frame++ )
		{
			host.Tick( 1 );
			if ( !state.IsMoving )
				idle++;
			else if ( state.PlanarVelocity.Length > movement.WalkSpeed * 0.9f )
				directions.Add( ((int)MathF.Round( state.PlanarVelocity.Normal.x * 4 ), (int)MathF.Round( state.PlanarVelocity.Normal.y * 4 )) );
		}
		Assert.True( (hero.WorldPosition - start).Length > 100f );
		// Between 10 and 500 idle frames out of 600 shows that the hero both pauses and walks. Two
		// or more directions show that he turns.
		Assert.InRange( idle, 10, 500 );
		Assert.True( directions.Count >= 2 );

		// With no cooldown and a certain chance, a dash starts within 20 frames. Moving faster
		// than 1.5 times WalkSpeed tells the dash apart from walking.
		movement.DashCooldown = 0f;
		movement.DashChance = 1f;
		host.Tick( 20 );
		Assert.True( movement.IsDashing );
		Assert.True( state.PlanarVelocity.Length > movement.WalkSpeed * 1.5f );
	}

	[Fact]
	public void TheHeroDashesAlongXWhenEnemiesCloseEveryOtherWay()
	{
		var host = MatchPlay.Load( out var hero );
		var movement = hero.Components.Get<HeroMovement>();
		var state = hero.Components.Get<HeroVisualState>( FindMode.EverythingInSelfAndDescendants );
		movement.resumeWalk();
		// Six mobs, 150 units away above, below and on the four diagonals, leave only the +x and
		// -x ways open. That is why the dash's normal must have |x| above 0.9.
		foreach ( var (x, y) in new[] { (0f, 150f), (0f, -150f), (150f, 150f), (150f, -150f), (-150f, 150f), (-150f, -150f) } )
			MatchPlay.Spawn( "ChildMob", hero, new Vector3( x, y, 0f ) );
		movement.DashCooldown = 0f;
		movement.DashChance = 1f;

		host.Tick( 1 );
		Assert.True( movement.IsDashing );
		Assert.True( MathF.Abs( state.PlanarVelocity.Normal.x ) > 0.9f );
	}

	[Fact]
	public void TheHeroSlashesTheNearestTargetAndABrokenCrateHealsHim()
	{
		var host = MatchPlay.Load( out var hero );
		var health = hero.Components.Get<HeroHealth>();
		// Missing 60 is less than a crate heals, so the hero attacks the crates where they are
		// instead of walking to one.
		health.damage( 60f );
		var near = MatchPlay.Spawn( "Crate", hero, new Vector3( 100f, 0f, 0f ) ).Components.Get<Health>();
		var far = MatchPlay.Spawn( "Crate", hero, new Vector3( -140f, 0f, 0f ) ).Components.Get<Health>();

		// After 30 frames only the nearer crate, 100 units away against 140, has lost 10 health.
		// The farther crate is still at 30.
		host.Tick( 30 );
		Assert.Equal( 20f, near.CurrentHealth );
		Assert.Equal( 30f, far.CurrentHealth );

		// By frame 180 the near crate is broken. The far crate then takes its first hit within the
		// next 60 frames.
		host.Tick( 150 );
		Assert.False( near.IsValid );
		Assert.True( health.CurrentHealth > 40f );
		host.Tick( 60 );
		Assert.Equal( 20f, far.CurrentHealth );
	}

	[Fact]
	public void AHeroMissingMoreThanACrateHealsWalksToTheCrateAndBreaksIt()
	{
		var host = MatchPlay.Load( out var hero );
		// The crate is 450 units away, out of reach. Losing 300 health is more than a crate heals,
		// which sends the hero walking to it.
		var crate = MatchPlay.Spawn( "Crate", hero, new Vector3( 0f, 450f, 0f ) );
		var health = hero.Components.Get<HeroHealth>();
		health.damage( 300f );
		hero.Components.Get<HeroMovement>().resumeWalk();

		// The loop stops on the frame the crate breaks, or after 600 frames.
		for ( var frame = 0; frame < 600 && crate.IsValid; frame++ )
			host.Tick( 1 );
		Assert.False( crate.IsValid );
		Assert.True( health.CurrentHealth > 200f );
	}

	[Fact]
	public void ACrateOnlyHitSparesTheMobBesideTheCrate()
	{
		var host = MatchPlay.Load( out var hero );
		var health = hero.Components.Get<HeroHealth>();
		health.increaseMaxHealth( 400f );
		health.damage( 350f ); // missing more than a crate heals: the hero wants the crate's whole bonus
		var crate = MatchPlay.Spawn( "Crate", hero, new Vector3( 100f, 0f, 0f ) ).Components.Get<Health>();
		// The mob is 30 units beside the crate, and its disabled movement keeps it there.
		var mob = MatchPlay.Spawn( "ChildMob", hero, new Vector3( 100f, 30f, 0f ) );
		mob.Components.Get<MobMovement>( true ).Enabled = false;

		// After 40 frames the crate has taken one hit (30 to 20) while the mob keeps 30, so the
		// slash touched only the crate.
		host.Tick( 40 );
		Assert.Equal( 20f, crate.CurrentHealth );
		Assert.Equal( 30f, mob.Components.Get<HealthEnemy>().CurrentHealth );
	}

	[Fact]
	public void AMobHitAgainMidTwitchComesBackToItsPose()
	{
		var host = MatchPlay.Load( out var hero );
		// With the hero's attack off, and the mob 900 units away, only the test's own damage
		// reaches the mob.
		hero.Components.Get<HeroAttack>().Enabled = false;
		var mob = MatchPlay.Spawn( "ChildMob", hero, new Vector3( 900f, 0f, 0f ) );
		mob.Components.Get<MobMovement>( true ).Enabled = false;
		var visual = mob.Children.Single( child => child.Name == "Visual" );
		host.Tick( 1 );
		// The pose is read after one frame, once the Visual child has started.
		var pose = visual.LocalPosition;

		mob.Components.Get<HealthEnemy>().damage( 1f );
		host.Tick( 3 );
		// The second hit lands 3 frames into the first twitch. After 90 frames the roll and the
		// position must both be back within 0.01.
		mob.Components.Get<HealthEnemy>().damage( 1f );
		host.Tick( 90 );
		Assert.True( MathF.Abs( visual.LocalRotation.Angles().roll ) < 0.01f );
		Assert.True( (visual.LocalPosition - pose).Length < 0.01f );
	}

	[Fact]
	public void MobsSpawnAroundTheHeroAfterTheFirstDelayUpToTheCap()
	{
		var host = Start.Load( GameScenes.Game );
		var spawner = Start.Get<MobSpawner>();
		// A 0.1 second interval with no jitter makes spawns come quickly once they begin. The cap
		// of 3 bounds the count.
		spawner.SpawnInterval = 0.1f;
		spawner.SpawnIntervalJitter = 0f;
		spawner.MaxAliveMobs = 3;
		var hero = Game.ActiveScene.FindAllWithTag( "player" ).Single();
		List<GameObject> mobs() => Game.ActiveScene.FindAllWithTag( "mob" ).ToList();

		// No mob after 100 frames shows that the first delay is longer than the interval. The loop
		// then waits up to 60 more frames for the first spawn.
		host.Tick( 100 );
		Assert.Empty( mobs() );
		for ( var frame = 0; frame < 60 && mobs().Count == 0; frame++ )
			host.Tick( 1 );
		var first = Assert.Single( mobs() );
		// Spawns land in a ring 350 to 410 planar units from the hero. The second spawn is the
		// ChildMob prefab.
		Assert.InRange( (first.WorldPosition - hero.WorldPosition).WithZ( 0f ).Length, 350f, 410f );
		Assert.Equal( "ChildMob", first.Name );
		host.Tick( 60 );
		Assert.Equal( 3, mobs().Count );
	}

	[Theory]
	[InlineData( "ChildMob" )]
	[InlineData( "Hodun" )]
	[InlineData( "Spitter" )]
	[InlineData( "Flyer" )]
	public void EachMobKindComesAtTheHeroAndHurtsHim( string kind )
	{
		var host = MatchPlay.Load( out var hero );
		hero.Components.Get<HeroAttack>().Enabled = false;
		var health = hero.Components.Get<HeroHealth>();
		var mob = MatchPlay.Spawn( kind, hero, new Vector3( 450f, 0f, 0f ) );

		// Each kind hurts him once on reaching him, and again while it stays on him.
		foreach ( var hurt in new[] { health.MaxHealth, health.MaxHealth - 10f } )
		{
			// The second value assumes the first hit takes exactly 10, so the second pass waits,
			// up to 600 frames, for a further hit.
			for ( var frame = 0; frame < 600 && health.CurrentHealth == hurt; frame++ )
				host.Tick( 1 );
			Assert.True( health.CurrentHealth < hurt );
		}
		// After the hits, each kind has come in from 450 units to within 420.
		Assert.True( (mob.WorldPosition - hero.WorldPosition).WithZ( 0f ).Length < 420f );
	}

	[Fact]
	public void AKilledMobGivesTheHeroPointsAndDropsACocoonOnTheListedKills()
	{
		var host = MatchPlay.Load( out var hero );
		// With the base chance at zero, the cocoon counts after each of the 8 kills, 1, 1, 2, 2,
		// 3, 3, 3, 4, mean drops on kills 1, 3, 5 and 8. The 80 points are 10 per kill.
		Start.Get<MobSpawner>().BaseCocoonSpawnChance = 0f;
		// The mobs stand 900 units out in a column 100 apart. One frame lets them start before
		// each is killed with 1000 damage.
		var mobs = Enumerable.Range( 0, 8 ).Select( i => MatchPlay.Spawn( "ChildMob", hero, new Vector3( 900f, 100f * i, 0f ) ) ).ToList();
		host.Tick( 1 );

		var drops = new List<int>();
		foreach ( var mob in mobs )
		{
			mob.Components.Get<HealthEnemy>().damage( 1000f );
			drops.Add( Game.ActiveScene.FindAllWithTag( "cocoon" ).Count() );
		}
		Assert.Equal( [1, 1, 2, 2, 3, 3, 3, 4], drops );
		Assert.Equal( 80, hero.Components.Get<HeroPoints>().Points );
	}

	[Fact]
	public void FullHeroPointsShowABoardOfThreeUpgradesThenOneIsAppliedAndTheLevelRises()
	{
		var host = MatchPlay.Load( out var hero );
		var progression = hero.Components.Get<HeroProgression>();
		// This is the sum of the levels of the upgrades the hero has.
		int levels() => progression.debugGetUpgrades().Sum( upgrade => upgrade.Level );

		// Fifty points fill the bar, and two frames later the board is up with three options, each
		// drawn as an "upgrade" panel.
		hero.Components.Get<HeroPoints>().addPoints( 50 );
		host.Tick( 2 );
		Assert.True( progression.HasBoard );
		Assert.Equal( 3, progression.Options.Count );
		Assert.Equal( 3, Start.Get<HeroBoardHud>().Panel.Descendants.Count( panel => panel.HasClass( "upgrade" ) ) );

		// After 250 frames with no input, one option has been applied: the board is closed, the
		// hero is level 1, one upgrade has level 1, and the points are back to 0.
		host.Tick( 250 );
		Assert.False( progression.HasBoard );
		Assert.Equal( 1, progression.Level );
		Assert.Equal( 1, levels() );
		Assert.Equal( 0, hero.Components.Get<HeroPoints>().Points );
	}
}
