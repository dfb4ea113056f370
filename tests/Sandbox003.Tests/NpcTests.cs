/*
 * Drives NPC behaviour in the world scene on an open field: a patrolling soldier's moods, use of
 * cover and strafing, a wolf's bites and their cooldown, fleeing deer and herd alerts, faction
 * hostility and shared knowledge of the player, the camp director's wave, and the text of the mood
 * bubble. The helpers load the world with the player moved to Field, clone prefabs facing a point,
 * read each NPC's synced mood and tick until a condition holds or a tick limit runs out. Tests
 * shorten timers and zero weapon spread so the asserted tick counts and hits line up.
 */
using Sandbox.UI;
using Sandbox003.Example.Prefabs;
using Sandbox003.Example.Scenes;
using TheFirstSpark.AI;

namespace Sandbox003.Tests;

public class NpcTests
{
	/// <summary>An open field far from the station and the camp, where each test brings the player and its NPCs.</summary>
	private static readonly Vector3 Field = new( 0f, 3500f, 0f );

	/// <summary>
	/// Each test loads the world scene afresh and moves the local player to the field.
	/// </summary>
	private static (ConsoleHost Host, PlayerController Player) WorldWithPlayerInField()
	{
		var host = World.Load( GameScenes.World );
		var player = GameManager.LocalPlayer;
		player.WorldPosition = Field;
		return (host, player);
	}

	/// <summary>A clone of <paramref name="prefab"/> at <paramref name="position"/>, facing <paramref name="lookAt"/>.</summary>
	private static GameObject Spawn( GameObject prefab, Vector3 position, Vector3 lookAt ) =>
		prefab.Clone( position, Rotation.LookAt( (lookAt - position).Normal, Vector3.Up ) );

	private static NpcAiMood Mood( GameObject npc ) => npc.Components.Get<NpcAiMoodSync>().Mood;

	private static float Distance( GameObject a, Component b ) => (a.WorldPosition - b.WorldPosition).Length;

	/// <summary>
	/// Checks the condition before every tick and once more at the end, so a condition that first
	/// holds on the last allowed tick still passes, and a limit of zero only evaluates it.
	/// </summary>
	private static bool TickUntil( ConsoleHost host, Func<bool> done, int maxTicks )
	{
		for ( var i = 0; i < maxTicks && !done(); i++ )
			host.Tick( 1 );
		return done();
	}

	[Fact]
	public void SoldierPatrolsGrowsSuspiciousFightsFromCoverStrafesAndGivesUpItsSearch()
	{
		var (host, player) = WorldWithPlayerInField();
		var start = Field + new Vector3( -600f, 0f, 0f );
		// The soldier faces +x toward Field, so 2000 units along -x puts the player behind it and
		// unseen.
		player.WorldPosition = start + new Vector3( -2000f, 0f, 0f );
		var soldier = Spawn( NpcPrefabs.HumanSoldier(), start, Field );
		var brain = soldier.Components.Get<HumanNpcBrain>();
		// A single waypoint 300 units ahead gives it somewhere to patrol.
		brain.PatrolWaypoints = [GameScenes.Object( "Post", position: start + new Vector3( 300f, 0f, 0f ) )];
		brain.CoverSearchInterval = 0.5f;
		brain.SearchDuration = 1f;
		brain.SuspicionDecayRate = 3f;
		var weapon = soldier.Components.Get<NpcWeaponController>();
		// With both spread values at zero every shot lands, so the damage can be counted in whole
		// pellets.
		weapon.SpreadScale = 0f;
		weapon.ExtraSpreadDegrees = 0f;
		var health = player.Components.Get<HealthComponent>();

		host.Tick( 30 );
		// Half a second of patrol moves it more than 10 units toward the post while it stays Idle.
		Assert.True( soldier.WorldPosition.x > start.x + 10f );
		Assert.Equal( NpcAiMood.Idle, Mood( soldier ) );

		// In front of it: suspicion first, then combat; its cover is behind it.
		player.WorldPosition = soldier.WorldPosition + new Vector3( 500f, 0f, 0f );
		var cover = GameScenes.Object( "Cover", position: soldier.WorldPosition + new Vector3( -150f, 0f, 0f ) ).Components.Create<CoverPoint>();
		// The first change away from Idle must be Searching, the suspicion stage, before it
		// reaches Alert within 60 more ticks.
		Assert.True( TickUntil( host, () => Mood( soldier ) != NpcAiMood.Idle, 30 ) );
		Assert.Equal( NpcAiMood.Searching, Mood( soldier ) );
		Assert.True( TickUntil( host, () => Mood( soldier ) == NpcAiMood.Alert, 60 ) );

		// Bursts of 4 shots (4 hits, then a rest) while it runs for cover.
		Assert.True( TickUntil( host, () => health.CurrentHealth < 99f, 20 ) );
		// After the first hit, 85 ticks cover the rest of the burst; the health lost is four
		// pellets' damage times DamageScale, within one point.
		host.Tick( 85 );
		Assert.Equal( 100f - 4 * WeaponData.GetById( weapon.WeaponId ).DamagePerPellet * weapon.DamageScale, health.CurrentHealth, 1f );
		Assert.True( TickUntil( host, () => Distance( soldier, cover ) <= brain.CoverArriveDistance, 120 ) );

		// Without cover it strafes sideways.
		cover.Available = false;
		host.Tick( 40 );
		var from = soldier.WorldPosition;
		host.Tick( 30 );
		var toPlayer = (player.WorldPosition - from).WithZ( 0f ).Normal;
		var moved = (soldier.WorldPosition - from).WithZ( 0f );
		var along = Vector3.Dot( moved, toPlayer );
		// Removing the part of its 30-tick movement that lies along the line to the player leaves
		// the sideways part, which must exceed 20 units.
		Assert.True( (moved - toPlayer * along).Length > 20f );

		// Out of sight it searches, then gives up after the search time.
		player.WorldPosition = Field + new Vector3( 1500f, 0f, 0f );
		host.Tick( 2 );
		Assert.Equal( NpcAiMood.Searching, Mood( soldier ) );
		host.Tick( 50 );
		Assert.Equal( NpcAiMood.Searching, Mood( soldier ) );
		host.Tick( 20 );
		// Still Searching at 52 ticks and Idle by 72, which brackets the one-second SearchDuration
		// set above.
		Assert.Equal( NpcAiMood.Idle, Mood( soldier ) );
	}

	[Fact]
	public void WolfSeesThePlayerChasesAndBitesInRangeOncePerCooldown()
	{
		var (host, player) = WorldWithPlayerInField();
		// 250 units away and facing the player, so it sees them at once.
		var wolf = Spawn( NpcPrefabs.Wolf(), Field + new Vector3( 250f, 0f, 0f ), Field );
		var ai = wolf.Components.Get<MeleeChaserAi>();
		var health = player.Components.Get<HealthComponent>();

		Assert.True( TickUntil( host, () => health.CurrentHealth < 100f, 180 ) );
		// The first bite lands only within MeleeRange and takes one MeleeDamage.
		Assert.True( Distance( wolf, player ) <= ai.MeleeRange );
		Assert.Equal( 100f - ai.MeleeDamage, health.CurrentHealth, 0.5f );
		host.Tick( 40 );
		Assert.Equal( 100f - ai.MeleeDamage, health.CurrentHealth, 0.5f );
		host.Tick( 10 );
		// No second bite 40 ticks after the first and one by 50, so the cooldown ends between
		// those ticks.
		Assert.Equal( 100f - 2 * ai.MeleeDamage, health.CurrentHealth, 0.5f );
	}

	[Fact]
	public void DeerFleesAPlayerInViewAndAlertsItsHerdWithinTheAlertRadius()
	{
		var (host, player) = WorldWithPlayerInField();
		var deer = NpcPrefabs.Deer();
		var seer = Spawn( deer, Field + new Vector3( 300f, 0f, 0f ), Field );
		// The mate stands 550 units out facing away, so it can only learn of the player from the
		// herd.
		var mate = Spawn( deer, Field + new Vector3( 550f, 0f, 0f ), Field + new Vector3( 1000f, 0f, 0f ) );
		// The stray is 800 units to the side and facing away, outside the herd's alert radius.
		var stray = Spawn( deer, Field + new Vector3( 300f, 800f, 0f ), Field + new Vector3( 300f, 1000f, 0f ) );
		var strayStart = stray.WorldPosition;

		host.Tick( 30 );

		Assert.True( Distance( seer, player ) > 350f );
		Assert.Equal( NpcAiMood.Alert, Mood( seer ) );
		Assert.True( Distance( mate, player ) > 600f );
		// The stray is expected to stay almost still and Idle while the others flee.
		Assert.True( (stray.WorldPosition - strayStart).Length < 40f );
		Assert.Equal( NpcAiMood.Idle, Mood( stray ) );
	}

	[Fact]
	public void HostileFactionsEngageFriendlyOnesDoNotAndAFactionSharesWhatItKnows()
	{
		var (host, player) = WorldWithPlayerInField();
		var brumeux = NpcPrefabs.Wolf();
		// Editing the prefab sets the faction of every clone made from it; the true argument
		// includes disabled components.
		brumeux.Components.Get<HealthComponent>( true ).Faction = Faction.Brumeux;
		var hostile = Spawn( brumeux, Field + new Vector3( 300f, 0f, 0f ), Field );
		var friendly = Spawn( brumeux, Field + new Vector3( -300f, 0f, 0f ), Field );
		// Switched after cloning, so only this wolf is neutral and ignores the player.
		friendly.Components.Get<HealthComponent>().Faction = Faction.AnimalNeutral;
		var far = Spawn( brumeux, Field + new Vector3( 0f, 1500f, 0f ), Field + new Vector3( 0f, 3000f, 0f ) );
		// Set so that faction knowledge can pull this wolf off its patrol even though it sees
		// nothing.
		far.Components.Get<MeleeChaserAi>().HivePullsFromPatrol = true;

		host.Tick( 2 );

		Assert.Equal( NpcAiMood.Alert, Mood( hostile ) );
		Assert.Equal( NpcAiMood.Idle, Mood( friendly ) );
		Assert.True( FactionPlayerKnowledge.TryGet( Faction.Brumeux, 1f, out var known ) );
		// The faction's stored position of the player matches the real one within one unit.
		Assert.True( (known - player.WorldPosition).Length < 1f );
		Assert.Equal( NpcAiMood.Searching, Mood( far ) );
		var before = Distance( far, player );
		host.Tick( 30 );
		// Acting on shared knowledge alone, the far wolf closes by more than 20 units in 30 ticks.
		Assert.True( Distance( far, player ) < before - 20f );
	}

	[Fact]
	public void TheCampsSpawnDirectorSpawnsItsWave()
	{
		World.Load( GameScenes.World );

		var director = Game.ActiveScene.GetAllComponents<AiEnemySpawnDirector>().Single();
		var wave = Game.ActiveScene.GetAllComponents<HumanNpcBrain>()
			.Count( b => (b.WorldPosition - director.WorldPosition).Length <= director.RadiusSpread + 1f );
		Assert.Equal( director.SpawnCount, wave );
	}

	[Fact]
	public void MoodBubbleAboveTheNpcShowsItsMood()
	{
		var (host, _) = WorldWithPlayerInField();
		var away = Field + new Vector3( 1000f, 0f, 0f );
		// 1000 units out and facing away, so the wolf cannot see the player.
		var wolf = Spawn( NpcPrefabs.Wolf(), away, away * 2f );
		host.Tick( 2 );
		var label = wolf.Children.Single( c => c.Name == "AiMoodBubble" ).Components.Get<NpcAiMoodBubble>()
			.Panel.Descendants.OfType<Label>().Single();
		Assert.Equal( "...", label.Text );

		wolf.WorldPosition = Field + new Vector3( 200f, 0f, 0f );
		host.Tick( 2 );
		Assert.Equal( "!", label.Text );

		wolf.WorldPosition = away;
		host.Tick( 2 );
		// Moving it back out of view after it has spotted the player turns the bubble to the
		// searching mark instead of idle.
		Assert.Equal( "?", label.Text );
	}
}
