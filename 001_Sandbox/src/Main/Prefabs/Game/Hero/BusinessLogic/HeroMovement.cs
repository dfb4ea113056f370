/*
 * Drives a self-controlled hero's movement across the ground plane on a rigidbody, one gameplay
 * step at a time. Each step, onGameplaySimulate checks its branches in priority order: a startup
 * or paused hold, then an active dash, then boss engagement or flight, then a random idle/move
 * state machine followed by seek steering. Every branch writes wishVelocity, and applyMovement
 * then turns it into planar velocity. The seek flags and the cocoon target are shared state:
 * startMoving sets them, startIdle and the boss handlers clear them, and updateSeekMovement
 * re-checks them every step so the hero keeps steering toward a live target. Enemies are objects
 * tagged "mob", and all distances to them are measured with z set to zero.
 */
using System.Collections.Generic;
using Sandbox.Main.Prefabs.Game.Hero.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Hero.BusinessLogic.Interfaces.Commands;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Events;

namespace Sandbox.Main.Prefabs.Game.Hero.BusinessLogic;

public partial class HeroMovement : RigidbodyMovement, IHeroMovementCommands
{
	/// <summary>
	/// getHealthFraction treats a missing component as full health, so a null value never makes the
	/// hero desperate.
	/// </summary>
	[RequireComponent] public HeroHealth HeroHealth { get; set; }

	[Property] public string CrateTag { get; set; } = "crate";
	/// <summary>
	/// getEffectiveCrateSeekChance adds CrateSeekLowHealthBonus scaled by missing health and caps
	/// the result at 1; at half health the defaults give 0.05 + 0.95 * 0.5 = 0.525.
	/// </summary>
	[Property] public float CrateSeekChance { get; set; } = 0.05f;
	[Property] public float CrateSeekLowHealthBonus { get; set; } = 0.95f;
	/// <summary>
	/// At or below this health fraction the hero is desperate: each new move seeks the nearest
	/// crate or flees, and boss logic is skipped.
	/// </summary>
	[Property] public float DesperateHealthFraction { get; set; } = 0.25f;
	[Property] public float CrateVisionRadius { get; set; } = 600f;

	[Property] public string CocoonTag { get; set; } = "cocoon";
	[Property] public float CocoonHuntChance { get; set; } = 0.2f;
	[Property] public float CocoonVisionRadius { get; set; } = 500f;

	[Property] public float WalkSpeed { get; set; } = 190f;

	[Property] public float MinIdleTime { get; set; } = 0.4f;
	[Property] public float MaxIdleTime { get; set; } = 2.5f;
	[Property] public float MinMoveTime { get; set; } = 0.6f;
	[Property] public float MaxMoveTime { get; set; } = 3.5f;
	/// <summary>
	/// updateMovementState tests one roll against cumulative bands; with the defaults a roll below
	/// 0.2 idles, a roll below 0.55 starts a fresh move, and anything higher falls through to
	/// pickNextAction.
	/// </summary>
	[Property] public float DirectionChangeChance { get; set; } = 0.35f;
	[Property] public float StopWhileMovingChance { get; set; } = 0.2f;

	/// <summary>
	/// These chances form consecutive roll bands in startMoving, after the cocoon and crate bands;
	/// the MinEnemies values are the crowd sizes within FleeRadius needed before fleeing or
	/// approaching replaces a random direction.
	/// </summary>
	[Property] public float FleeChance { get; set; } = 0.35f;
	[Property] public float FleeRadius { get; set; } = 400f;
	[Property] public int MinEnemiesToFlee { get; set; } = 1;
	[Property] public float ApproachChance { get; set; } = 0.25f;
	[Property] public int MinEnemiesToApproach { get; set; } = 1;

	[Property] public float DashCooldown { get; set; } = 10f;
	[Property] public float DashChance { get; set; } = 0.015f;
	[Property] public float DashDangerRadius { get; set; } = 120f;
	/// <summary>
	/// The chance is raised to this power per nearby enemy; with the defaults, two enemies within
	/// DashDangerRadius give 0.015 * 2.5^2 = 0.09375, capped at 1.
	/// </summary>
	[Property] public float DashCrowdChanceMultiplier { get; set; } = 2.5f;
	[Property] public float DashSpeed { get; set; } = 520f;
	[Property] public float DashDuration { get; set; } = 0.35f;

	/// <summary>
	/// Seconds the hero is held still with rigidbody motion disabled after movement starts.
	/// </summary>
	[Property, Title( "Startup Delay" )] public float StartupDelay { get; set; } = 1.25f;

	[Property, Group( "Boss Combat" )] public string BossTag { get; set; } = "boss";
	[Property, Group( "Boss Combat" )] public float BossVisionRadius { get; set; } = 3000f;
	/// <summary>
	/// Below this health fraction, or when desperate, boss logic is skipped so crate seeking can
	/// run.
	/// </summary>
	[Property, Group( "Boss Combat" )] public float BossEngageMinHealthFraction { get; set; } = 0.5f;
	[Property, Group( "Boss Combat" )] public float BossFleePowerRatio { get; set; } = 1.5f;
	[Property, Group( "Boss Combat" )] public float BossOrbitRange { get; set; } = 130f;
	[Property, Group( "Boss Combat" )] public float BossOrbitTangentWeight { get; set; } = 1.2f;
	/// <summary>
	/// After a random time between these bounds, the orbit around the boss flips direction.
	/// </summary>
	[Property, Group( "Boss Combat" )] public float BossOrbitSwitchMinTime { get; set; } = 1.5f;
	[Property, Group( "Boss Combat" )] public float BossOrbitSwitchMaxTime { get; set; } = 4f;

	private enum HeroMoveState
	{
		Idle,
		Moving
	}

	private HeroMoveState currentState;
	private Vector3 wishVelocity;
	private Vector3 dashDirection;
	/// <summary>
	/// Reads true once the scheduled time has passed; updateMovementState does nothing until then.
	/// </summary>
	private TimeUntil nextStateChange;
	private TimeSince lastDash;
	private float dashTimeRemaining;
	private bool isDashing;
	private bool isSeekingCrate;
	private bool isSeekingCocoon;
	private bool isDesperateFleeing;
	private bool isGuaranteedCrateSeek;
	private GameObject cocoonHuntTarget;
	private bool isWalkPaused;
	/// <summary>
	/// Positive only during the startup delay; stopWalk zeroes it, so the countdown cannot end a
	/// stopWalk pause and only resumeWalk can.
	/// </summary>
	private float startupTimeRemaining;
	private bool isEngagingBoss;
	private GameObject bossCombatTarget;
	/// <summary>
	/// Either 1 or -1; it is passed to computeOrbitDirection to choose the orbit side and is
	/// negated on each orbit switch.
	/// </summary>
	private int bossOrbitSign = 1;
	private TimeUntil bossOrbitSwitch;

	/// <summary>
	/// getRandomDirection draws from this set in 65% of its calls.
	/// </summary>
	private static readonly Vector3[] cardinalDirections =
	[
		new Vector3( 1f, 0f, 0f ),
		new Vector3( -1f, 0f, 0f ),
		new Vector3( 0f, 1f, 0f ),
		new Vector3( 0f, -1f, 0f )
	];

	/// <summary>
	/// Eight unit directions on the ground plane. They serve both as the movement choices for
	/// fleeing, approaching and dashing and as the sectors that countEnemiesInDirection sorts
	/// enemies into.
	/// </summary>
	private static readonly Vector3[] fleeDirections =
	[
		new Vector3( 1f, 0f, 0f ),
		new Vector3( -1f, 0f, 0f ),
		new Vector3( 0f, 1f, 0f ),
		new Vector3( 0f, -1f, 0f ),
		new Vector3( 1f, 1f, 0f ).Normal,
		new Vector3( 1f, -1f, 0f ).Normal,
		new Vector3( -1f, 1f, 0f ).Normal,
		new Vector3( -1f, -1f, 0f ).Normal
	];

	protected override void onRigidbodyMovementStart()
	{
		beginStartup();
	}

	protected override void onGameplaySimulate()
	{
		// While paused the hero is pinned in place each step, and only the startup countdown can
		// end the pause here.
		if ( isWalkPaused )
		{
			holdStill();
			tryFinishStartup();
			return;
		}

		// A running dash skips every other decision until updateDash ends it.
		if ( isDashing )
		{
			updateDash();
			applyMovement();
			return;
		}

		// When the dash callback runs, it sets isDashing, and the dash branch above then takes
		// over from the next step.
		tryStartDash();

		// Returns true when boss logic has set wishVelocity itself, which bypasses the ordinary
		// state machine.
		if ( tryUpdateBossCombatMovement() )
		{
			applyMovement();
			return;
		}

		// The state machine picks an action first; seek steering then re-aims wishVelocity at its
		// live target every step.
		updateMovementState();
		updateSeekMovement();

		applyMovement();
	}

	public bool IsWalkPaused => isWalkPaused;
	public bool IsDashing => isDashing;
	public bool IsSeekingCocoon => isSeekingCocoon;
	public GameObject CocoonHuntTarget => isSeekingCocoon ? cocoonHuntTarget : null;
	public bool IsEngagingBoss => isEngagingBoss && bossCombatTarget != null && bossCombatTarget.IsValid();
	public GameObject BossCombatTarget => IsEngagingBoss ? bossCombatTarget : null;

	/// <summary>
	/// Returns false if the hero is already paused. Clearing the startup countdown makes the pause
	/// last until resumeWalk, and unlike beginStartup it leaves rigidbody motion enabled.
	/// </summary>
	public bool stopWalk()
	{
		if ( isWalkPaused )
		{
			return false;
		}

		isWalkPaused = true;
		isDashing = false;
		dashTimeRemaining = 0f;
		startupTimeRemaining = 0f;
		startIdle();
		holdStill();

		return true;
	}

	/// <summary>
	/// During the startup delay this ends it early. In both cases finishStartup re-enables motion
	/// and picks a fresh action.
	/// </summary>
	public bool resumeWalk()
	{
		if ( !isWalkPaused )
		{
			return false;
		}

		finishStartup();
		return true;
	}

	/// <summary>
	/// Non-positive multipliers are ignored. Calls compound, so two calls with 1.5 turn 190 into
	/// 427.5. A velocity that is already set keeps its old speed until it is next computed.
	/// </summary>
	public void multiplyMoveSpeed( float multiplier )
	{
		if ( multiplier <= 0f )
		{
			return;
		}

		WalkSpeed *= multiplier;
	}

	private void beginStartup()
	{
		isWalkPaused = true;
		isDashing = false;
		dashTimeRemaining = 0f;
		wishVelocity = Vector3.Zero;
		startupTimeRemaining = StartupDelay;
		startIdle();
		holdStill();
		// Physics motion stays off until finishStartup turns it back on.
		Rigidbody.MotionEnabled = false;
	}

	private void holdStill()
	{
		stopPlanarMovement();
		Rigidbody.Velocity = Vector3.Zero;
	}

	/// <summary>
	/// Counts down only while a startup delay is pending. For example, 1.25 with 0.5-second steps
	/// becomes 0.75, then 0.25, then -0.25, and the third step finishes startup.
	/// </summary>
	private void tryFinishStartup()
	{
		if ( startupTimeRemaining <= 0f )
		{
			return;
		}

		startupTimeRemaining -= Time.Delta;

		if ( startupTimeRemaining <= 0f )
		{
			finishStartup();
		}
	}

	private void finishStartup()
	{
		startupTimeRemaining = 0f;
		Rigidbody.MotionEnabled = true;
		Rigidbody.Velocity = Vector3.Zero;
		isWalkPaused = false;
		pickNextAction();
	}

	/// <summary>
	/// With no enemies within DashDangerRadius the base chance is used unchanged; otherwise the
	/// chance grows exponentially with the crowd size.
	/// </summary>
	private float getEffectiveDashChance()
	{
		var heroPos = WorldPosition;
		heroPos.z = 0f;

		var crowdSize = countEnemiesInRadius( heroPos, DashDangerRadius );
		if ( crowdSize <= 0 )
		{
			return DashChance;
		}

		return MathF.Min( 1f, DashChance * MathF.Pow( DashCrowdChanceMultiplier, crowdSize ) );
	}

	private int countEnemiesInRadius( Vector3 heroPos, float radius )
	{
		var count = 0;

		foreach ( var enemy in Scene.FindAllWithTag( "mob" ) )
		{
			if ( enemy == null || !enemy.IsValid() )
			{
				continue;
			}

			var pos = enemy.WorldPosition;
			pos.z = 0f;

			if ( (pos - heroPos).Length <= radius )
			{
				count++;
			}
		}

		return count;
	}

	/// <summary>
	/// Once DashCooldown has passed since the last dash, each step dashes with the crowd-scaled
	/// chance.
	/// </summary>
	private void tryStartDash()
	{
		// lastDash counts seconds since the dash started, so dashes begin at least DashCooldown
		// apart.
		if ( lastDash < DashCooldown )
		{
			return;
		}

		if ( Sandbox.Game.Random.Float( 0f, 1f ) < getEffectiveDashChance() )
		{
			startDash();
		}
	}

	[Main.Prefabs.Game.Shared.BusinessLogic.Events.EventAttributes.Dash]
	private void startDash()
	{
		// The dash state is set only inside the Resume callback handed to the event system, so the
		// event system decides whether and when the dash begins.
		EventSystem.onEventCall( new WrappedMethod
		{
			Object = this,
			Attributes = [new Main.Prefabs.Game.Shared.BusinessLogic.Events.EventAttributes.DashAttribute()],
			Resume = () =>
			{
				isDashing = true;
				dashTimeRemaining = DashDuration;
				lastDash = 0f;
				dashDirection = getDashDirection();
				wishVelocity = dashDirection * DashSpeed;

				HeroVisualState.tryRegisterDash( GameObject );
			}
		} );
	}

	private void updateDash()
	{
		dashTimeRemaining -= Time.Delta;

		// When the dash ends, the next action is picked at once. Because currentState is
		// unchanged, a hero that was moving keeps moving with a 65% chance.
		if ( dashTimeRemaining <= 0f )
		{
			isDashing = false;
			pickNextAction();
			return;
		}

		wishVelocity = dashDirection * DashSpeed;
	}

	/// <summary>
	/// Picks, among fleeDirections, the sectors holding the fewest enemies within FleeRadius, not
	/// DashDangerRadius; with no enemies in range it returns a random direction.
	/// </summary>
	private Vector3 getDashDirection()
	{
		var heroPos = WorldPosition;
		heroPos.z = 0f;

		var enemies = getNearbyEnemies( heroPos );

		if ( enemies.Count == 0 )
		{
			return getRandomDirection();
		}

		var safestAmount = int.MaxValue;
		var safestDirections = new List<Vector3>();

		foreach ( var direction in fleeDirections )
		{
			var enemyCount = countEnemiesInDirection( heroPos, enemies, direction );

			if ( enemyCount < safestAmount )
			{
				safestAmount = enemyCount;
				safestDirections.Clear();
				safestDirections.Add( direction );
			}
			else if ( enemyCount == safestAmount )
			{
				safestDirections.Add( direction );
			}
		}

		// Picks one of the tied safest directions at random.
		return safestDirections[Sandbox.Game.Random.Int( 0, safestDirections.Count - 1 )];
	}

	private bool tryUpdateBossCombatMovement()
	{
		// At low health boss combat is dropped entirely, and the hero falls back to crate seeking
		// and fleeing.
		if ( isInSurvivalMode() )
		{
			clearBossCombat();
			return false;
		}

		if ( !HeroBossCombatRules.tryFindNearestBoss( Scene, WorldPosition, BossTag, BossVisionRadius, out var boss ) )
		{
			clearBossCombat();
			return false;
		}

		var heroPower = HeroBossCombatRules.estimateCombatPower( GameObject );
		var bossPower = HeroBossCombatRules.estimateCombatPower( boss );

		// Compares the two power estimates against BossFleePowerRatio to choose between running
		// and orbiting.
		if ( HeroBossCombatRules.shouldFleeFromBoss( heroPower, bossPower, BossFleePowerRatio ) )
		{
			fleeFromBoss( boss );
			return true;
		}

		engageBoss( boss );
		return true;
	}

	private void fleeFromBoss( GameObject boss )
	{
		// Fleeing clears the boss target as well as all seeking, so IsEngagingBoss reads false
		// while the hero runs.
		clearBossCombat();
		clearCocoonHunt();
		isSeekingCrate = false;
		isDesperateFleeing = false;
		isGuaranteedCrateSeek = false;
		wishVelocity = HeroBossCombatRules.computeFleeDirection( WorldPosition, boss.WorldPosition ) * WalkSpeed;
	}

	private void engageBoss( GameObject boss )
	{
		clearCocoonHunt();
		isSeekingCrate = false;
		isDesperateFleeing = false;
		isGuaranteedCrateSeek = false;

		// The switch timer restarts only for a new boss, so re-engaging the same boss keeps its
		// orbit timing.
		if ( bossCombatTarget != boss )
		{
			bossCombatTarget = boss;
			resetOrbitSwitch();
		}

		updateOrbitSwitch();
		isEngagingBoss = true;
		wishVelocity = HeroBossCombatRules.computeOrbitDirection(
			WorldPosition,
			boss.WorldPosition,
			BossOrbitRange,
			bossOrbitSign,
			BossOrbitTangentWeight
		) * WalkSpeed;
	}

	private void resetOrbitSwitch()
	{
		bossOrbitSwitch = Sandbox.Game.Random.Float( BossOrbitSwitchMinTime, BossOrbitSwitchMaxTime );
	}

	/// <summary>
	/// When the switch time comes, the hero orbits the boss the other way round.
	/// </summary>
	private void updateOrbitSwitch()
	{
		// Reads true once the switch time has passed.
		if ( !bossOrbitSwitch )
		{
			return;
		}

		bossOrbitSign = -bossOrbitSign;
		resetOrbitSwitch();
	}

	private bool isInSurvivalMode()
	{
		return getHealthFraction() < BossEngageMinHealthFraction || isDesperateForCrate();
	}

	private void clearBossCombat()
	{
		isEngagingBoss = false;
		bossCombatTarget = null;
	}

	private void updateSeekMovement()
	{
		// Guaranteed seeking lapses as soon as the rules stop asking for it.
		if ( isGuaranteedCrateSeek && !HeroCrateSeekRules.wantsGuaranteedCollection( HeroHealth, Scene ) )
		{
			isGuaranteedCrateSeek = false;
		}

		clearCocoonHuntIfTargetLost();

		// An ongoing cocoon hunt overrides crate seeking and fleeing.
		if ( isSeekingCocoon && tryGetDirectionToCocoonHuntTarget( out var cocoonDirection ) )
		{
			wishVelocity = cocoonDirection * WalkSpeed;
			return;
		}

		if ( !isSeekingCrate && !isDesperateFleeing && !isGuaranteedCrateSeek )
		{
			return;
		}

		// Crate directions are recomputed every step, so the hero follows a crate that moves or a
		// nearer one that appears.
		if ( (isGuaranteedCrateSeek || isSeekingCrate) && tryGetDirectionToTargetCrate( out var crateDirection ) )
		{
			wishVelocity = crateDirection * WalkSpeed;
			return;
		}

		// When no crate direction is found, a desperate or guaranteed-seeking hero flees toward
		// the least crowded sector instead. This is re-evaluated every step, so random ties can
		// change the direction from step to step.
		if ( isDesperateFleeing
			|| isDesperateForCrate()
			|| (isGuaranteedCrateSeek && shouldGuaranteedCollectVisibleCrate()) )
		{
			wishVelocity = getEnemyAwareDirection( preferLeastEnemies: true ) * WalkSpeed;
		}
	}

	private void applyMovement()
	{
		// A near-zero wish stops planar motion rather than setting a tiny velocity.
		if ( wishVelocity.IsNearlyZero() )
		{
			stopPlanarMovement();
			return;
		}

		setPlanarVelocity( wishVelocity );
	}

	/// <summary>
	/// When the current action's time is up, a move may stop or turn by its own chances; otherwise
	/// the next action is picked as usual.
	/// </summary>
	private void updateMovementState()
	{
		// Nothing changes until the timer set by startIdle or startMoving has run out.
		if ( !nextStateChange )
		{
			return;
		}

		if ( currentState == HeroMoveState.Moving )
		{
			// With the defaults, a roll of 0.3 lies below 0.2 + 0.35, so startMoving picks a new
			// direction; a roll of 0.7 goes on to pickNextAction.
			var roll = Sandbox.Game.Random.Float( 0f, 1f );
			if ( roll < StopWhileMovingChance )
			{
				startIdle();
				return;
			}

			if ( roll < StopWhileMovingChance + DirectionChangeChance )
			{
				startMoving();
				return;
			}
		}

		pickNextAction();
	}

	private void pickNextAction()
	{
		// An idle hero always starts moving; a moving hero keeps moving with a 65% chance,
		// otherwise it idles.
		if ( currentState == HeroMoveState.Idle || Sandbox.Game.Random.Float( 0f, 1f ) < 0.65f )
		{
			startMoving();
		}
		else
		{
			startIdle();
		}
	}

	/// <summary>
	/// Going idle drops every seek target, including any cocoon hunt.
	/// </summary>
	private void startIdle()
	{
		currentState = HeroMoveState.Idle;
		isSeekingCrate = false;
		isDesperateFleeing = false;
		isGuaranteedCrateSeek = false;
		clearCocoonHunt();
		wishVelocity = Vector3.Zero;
		nextStateChange = Sandbox.Game.Random.Float( MinIdleTime, MaxIdleTime );
	}

	private void startMoving()
	{
		currentState = HeroMoveState.Moving;
		isSeekingCrate = false;
		isDesperateFleeing = false;
		isGuaranteedCrateSeek = false;

		// A cocoon hunt whose target is still reachable carries over into the new move.
		if ( isSeekingCocoon && tryGetDirectionToCocoonHuntTarget( out var direction ) )
		{
			wishVelocity = direction * WalkSpeed;
			nextStateChange = Sandbox.Game.Random.Float( MinMoveTime, MaxMoveTime );
			return;
		}

		clearCocoonHunt();

		// Decisions go in priority order: a guaranteed visible crate, then desperation, then the
		// random roll bands below.
		if ( shouldGuaranteedCollectVisibleCrate() )
		{
			if ( tryGetDirectionToTargetCrate( out direction ) )
			{
				isGuaranteedCrateSeek = true;
			}
			else
			{
				isDesperateFleeing = true;
				direction = getEnemyAwareDirection( preferLeastEnemies: true );
			}

			wishVelocity = direction * WalkSpeed;
			nextStateChange = Sandbox.Game.Random.Float( MinMoveTime, MaxMoveTime );
			return;
		}

		if ( isDesperateForCrate() )
		{
			if ( tryGetDirectionToNearestCrate( out direction ) )
			{
				isSeekingCrate = true;
			}
			else
			{
				isDesperateFleeing = true;
				direction = getEnemyAwareDirection( preferLeastEnemies: true );
			}

			wishVelocity = direction * WalkSpeed;
			nextStateChange = Sandbox.Game.Random.Float( MinMoveTime, MaxMoveTime );
			return;
		}

		// One roll is tested against cumulative bands: cocoon, crate, flee, approach, then random.
		// With a cocoon visible, full health and the defaults, a roll of 0.22 seeks a crate, 0.5
		// flees, 0.8 approaches and 0.9 picks a random direction. Low health widens the crate band
		// and pushes the later bands toward 1.
		var roll = Sandbox.Game.Random.Float( 0f, 1f );
		var crateSeekChance = getEffectiveCrateSeekChance();
		var cocoonHuntChance = getEffectiveCocoonHuntChance();

		if ( roll < cocoonHuntChance && tryBeginCocoonHunt( out direction ) )
		{
			wishVelocity = direction * WalkSpeed;
			nextStateChange = Sandbox.Game.Random.Float( MinMoveTime, MaxMoveTime );
			return;
		}

		// If the cocoon band is hit but the hunt fails, the roll is also inside the crate band. If
		// no crate is found either, the roll is inside the flee band, so the hero flees.
		if ( roll < cocoonHuntChance + crateSeekChance && tryGetDirectionToNearestCrate( out direction ) )
		{
			isSeekingCrate = true;
		}
		else if ( roll < cocoonHuntChance + crateSeekChance + FleeChance )
		{
			direction = getEnemyAwareDirection( preferLeastEnemies: true );
		}
		else if ( roll < cocoonHuntChance + crateSeekChance + FleeChance + ApproachChance )
		{
			direction = getEnemyAwareDirection( preferLeastEnemies: false );
		}
		else
		{
			direction = getRandomDirection();
		}

		wishVelocity = direction * WalkSpeed;
		nextStateChange = Sandbox.Game.Random.Float( MinMoveTime, MaxMoveTime );
	}

	/// <summary>
	/// Desperation forces the crate band to cover every roll.
	/// </summary>
	private float getEffectiveCrateSeekChance()
	{
		if ( isDesperateForCrate() )
		{
			return 1f;
		}

		var healthFraction = getHealthFraction();
		return MathF.Min( 1f, CrateSeekChance + CrateSeekLowHealthBonus * (1f - healthFraction) );
	}

	/// <summary>
	/// Without a visible cocoon the cocoon band has zero width.
	/// </summary>
	private float getEffectiveCocoonHuntChance()
	{
		if ( !hasVisibleCocoonNearby() )
		{
			return 0f;
		}

		return CocoonHuntChance;
	}

	private bool hasVisibleCocoonNearby()
	{
		return HeroCocoonHuntRules.hasVisibleCocoon(
			Scene,
			WorldPosition,
			GameObject,
			CocoonTag,
			CocoonVisionRadius );
	}

	/// <summary>
	/// Hunt state is set only when both picking a cocoon and getting a direction to it succeed.
	/// </summary>
	private bool tryBeginCocoonHunt( out Vector3 direction )
	{
		direction = Vector3.Zero;

		if ( !HeroCocoonHuntRules.tryPickRandomVisibleCocoon(
			Scene,
			WorldPosition,
			GameObject,
			CocoonTag,
			CocoonVisionRadius,
			out var cocoon ) )
		{
			return false;
		}

		if ( !HeroCocoonHuntRules.tryGetDirectionToCocoon( WorldPosition, cocoon, out direction ) )
		{
			return false;
		}

		isSeekingCocoon = true;
		cocoonHuntTarget = cocoon;
		return true;
	}

	private bool tryGetDirectionToCocoonHuntTarget( out Vector3 direction )
	{
		direction = Vector3.Zero;

		if ( !isSeekingCocoon )
		{
			return false;
		}

		return HeroCocoonHuntRules.tryGetDirectionToCocoon( WorldPosition, cocoonHuntTarget, out direction );
	}

	/// <summary>
	/// Stops the hunt once the rules no longer accept the target as valid.
	/// </summary>
	private void clearCocoonHuntIfTargetLost()
	{
		if ( !isSeekingCocoon )
		{
			return;
		}

		if ( HeroCocoonHuntRules.isValidHuntTarget( cocoonHuntTarget ) )
		{
			return;
		}

		clearCocoonHunt();
	}

	private void clearCocoonHunt()
	{
		isSeekingCocoon = false;
		cocoonHuntTarget = null;
	}

	private bool isDesperateForCrate()
	{
		return getHealthFraction() <= DesperateHealthFraction;
	}

	private float getHealthFraction()
	{
		if ( HeroHealth == null )
		{
			return 1f;
		}

		return HeroHealth.HealthFraction;
	}

	/// <summary>
	/// Requires both that the rules want a guaranteed collection and that some crate is visible
	/// within CrateVisionRadius.
	/// </summary>
	private bool shouldGuaranteedCollectVisibleCrate()
	{
		if ( !HeroCrateSeekRules.wantsGuaranteedCollection( HeroHealth, Scene ) )
		{
			return false;
		}

		return HeroCrateSeekRules.tryGetNearestVisibleCrate(
			Scene,
			WorldPosition,
			GameObject,
			CrateTag,
			CrateVisionRadius,
			out _ );
	}

	/// <summary>
	/// In guaranteed mode only visible crates within CrateVisionRadius count; otherwise the nearest
	/// crate with the tag anywhere in the scene is used.
	/// </summary>
	private bool tryGetDirectionToTargetCrate( out Vector3 direction )
	{
		direction = Vector3.Zero;

		if ( isGuaranteedCrateSeek || shouldGuaranteedCollectVisibleCrate() )
		{
			return HeroCrateSeekRules.tryGetDirectionToNearestVisibleCrate(
				Scene,
				WorldPosition,
				GameObject,
				CrateTag,
				CrateVisionRadius,
				out direction );
		}

		return tryGetDirectionToNearestCrate( out direction );
	}

	/// <summary>
	/// Searches every object with the tag with no radius limit, measuring on the ground plane. It
	/// fails on a blank tag, when no crate exists, or when the hero is standing on the nearest
	/// crate.
	/// </summary>
	private bool tryGetDirectionToNearestCrate( out Vector3 direction )
	{
		direction = Vector3.Zero;

		if ( string.IsNullOrWhiteSpace( CrateTag ) )
		{
			return false;
		}

		var heroPos = WorldPosition;
		heroPos.z = 0f;

		GameObject nearestCrate = null;
		var nearestDistance = float.MaxValue;

		foreach ( var crate in Scene.FindAllWithTag( CrateTag ) )
		{
			if ( crate == null || !crate.IsValid() )
			{
				continue;
			}

			var cratePos = crate.WorldPosition;
			cratePos.z = 0f;

			var distance = (cratePos - heroPos).Length;

			if ( distance >= nearestDistance )
			{
				continue;
			}

			nearestDistance = distance;
			nearestCrate = crate;
		}

		if ( nearestCrate == null )
		{
			return false;
		}

		var directionToCrate = nearestCrate.WorldPosition - WorldPosition;
		directionToCrate.z = 0f;

		if ( directionToCrate.IsNearlyZero() )
		{
			return false;
		}

		direction = directionToCrate.Normal;
		return true;
	}

	/// <summary>
	/// With fewer enemies than required it returns a random direction. Otherwise fleeing keeps the
	/// sectors with the fewest enemies, which can be empty sectors, and approaching keeps the
	/// sectors with the most; ties are broken at random.
	/// </summary>
	private Vector3 getEnemyAwareDirection( bool preferLeastEnemies )
	{
		var heroPos = WorldPosition;
		heroPos.z = 0f;

		var enemies = getNearbyEnemies( heroPos );
		var requiredEnemies = preferLeastEnemies ? MinEnemiesToFlee : MinEnemiesToApproach;

		if ( enemies.Count < requiredEnemies )
		{
			return getRandomDirection();
		}

		var candidateAmount = preferLeastEnemies ? int.MaxValue : int.MinValue;
		var candidateDirections = new List<Vector3>();

		foreach ( var direction in fleeDirections )
		{
			var enemyCount = countEnemiesInDirection( heroPos, enemies, direction );

			var isBetter = preferLeastEnemies
				? enemyCount < candidateAmount
				: enemyCount > candidateAmount;

			if ( isBetter )
			{
				candidateAmount = enemyCount;
				candidateDirections.Clear();
				candidateDirections.Add( direction );
				continue;
			}

			if ( enemyCount == candidateAmount )
			{
				candidateDirections.Add( direction );
			}
		}

		return candidateDirections[Sandbox.Game.Random.Int( 0, candidateDirections.Count - 1 )];
	}

	private List<Vector3> getNearbyEnemies( Vector3 heroPos )
	{
		var enemies = new List<Vector3>();

		foreach ( var enemy in Scene.FindAllWithTag( "mob" ) )
		{
			if ( enemy == null || !enemy.IsValid() )
			{
				continue;
			}

			var enemyPos = enemy.WorldPosition;
			enemyPos.z = 0f;

			if ( (enemyPos - heroPos).Length <= FleeRadius )
			{
				enemies.Add( enemyPos );
			}
		}

		return enemies;
	}

	/// <summary>
	/// Each enemy is placed in the fleeDirections sector closest in angle to the offset from the
	/// hero to that enemy, and enemies in the given sector are counted. For example, an enemy at
	/// (10, 1) relative to the hero falls in the +X sector. Because the comparison is strict, an
	/// exact tie goes to the earlier array entry.
	/// </summary>
	private static int countEnemiesInDirection( Vector3 heroPos, List<Vector3> enemies, Vector3 direction )
	{
		var matches = 0;

		foreach ( var enemyPos in enemies )
		{
			var awayFromEnemy = enemyPos - heroPos;

			// An enemy on the hero's exact position has no direction and is not counted.
			if ( awayFromEnemy.IsNearlyZero() )
			{
				continue;
			}

			var bestDot = float.MinValue;
			var bestDirection = Vector3.Zero;

			foreach ( var candidate in fleeDirections )
			{
				var candidateDirection = candidate;
				var dot = Vector3.Dot( awayFromEnemy.Normal, candidateDirection );

				if ( dot > bestDot )
				{
					bestDot = dot;
					bestDirection = candidateDirection;
				}
			}

			// Exact equality works because both vectors are taken from the same fleeDirections
			// array.
			if ( bestDirection == direction )
			{
				matches++;
			}
		}

		return matches;
	}

	private Vector3 getRandomDirection()
	{
		// Returns a uniform-ish free direction with a 35% chance, and otherwise one of the four
		// axis directions.
		if ( Sandbox.Game.Random.Float( 0f, 1f ) < 0.35f )
		{
			var x = Sandbox.Game.Random.Float( -1f, 1f );
			var y = Sandbox.Game.Random.Float( -1f, 1f );
			var direction = new Vector3( x, y, 0f );

			if ( direction.IsNearlyZero() )
			{
				// Fallback for a near-zero random vector, which has no usable normal.
				return Vector3.Right;
			}

			return direction.Normal;
		}

		return cardinalDirections[Sandbox.Game.Random.Int( 0, cardinalDirections.Length - 1 )];
	}
}
