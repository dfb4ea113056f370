/*
 * A phase state machine runs the lose cutscene: play() checks the hero and rocket, sets up
 * positions and enters the first phase, and OnUpdate then calls one update method per frame for
 * the current phase. Each update method calls beginPhase to move to the next phase, which resets
 * phaseTime, so each phase measures its own duration from zero. elapsedTotal runs across every
 * phase and drives only the UI fade. The read-only properties at the end turn phase and timers
 * into fractions for the visual effects.
 */
using System;
using System.Linq;
using Sandbox.Main.Prefabs.Game.Bosses.Shared.BusinessLogic.Interfaces.InterfacesData;
using Sandbox.Main.Prefabs.Game.Hero.BusinessLogic.Interfaces.Commands;
using Sandbox.Main.Prefabs.Game.Match.LoseCutscene.BusinessLogic.Interfaces.Commands;
using Sandbox.Main.Prefabs.Game.Match.LoseCutscene.BusinessLogic.Interfaces.InterfacesData;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Interfaces.InterfacesData;

namespace Sandbox.Main.Prefabs.Game.Match.LoseCutscene.BusinessLogic;

/// <summary>
/// Играет кат-сцену проигрыша. Ракета плавно опускается сверху, герой сам идёт к ней
/// и садится, после чего ракета с ускорением улетает вверх. Активный босс убивается
/// принудительно, физика героя и ракеты отключается. Интерфейс плавно гаснет
/// (<see cref="UiFadeFraction"/>), а в конце появляется экран результата.
/// </summary>
[Title( "Lose Cutscene" )]
[Category( "Match" )]
public sealed class LoseCutscene : Component, ILoseCutsceneCommands, ILoseCutsceneData, ICutsceneEffectsData, IUpdateSubscriber
{
	/// <summary>
	/// play() skips the cutscene when this is null or invalid.
	/// </summary>
	[Property, Group( "Rocket" ), Title( "Rocket Object" )]
	public GameObject Rocket { get; set; }

	[Property, Group( "Rocket" ), Title( "Hide Rocket On Start" )]
	[DefaultValue( true )]
	public bool HideRocketOnStart { get; set; } = true;

	/// <summary>
	/// When valid, this overrides LandingOffset entirely.
	/// </summary>
	[Property, Group( "Landing" ), Title( "Landing Point (optional)" )]
	public GameObject LandingPoint { get; set; }

	[Property, Group( "Landing" ), Title( "Landing Offset From Hero" )]
	public Vector3 LandingOffset { get; set; } = new Vector3( 0f, 150f, 0f );

	[Property, Group( "Landing" ), Title( "Spawn Height" )]
	[DefaultValue( 900f )]
	public float SpawnHeight { get; set; } = 900f;

	[Property, Group( "Landing" ), Title( "Landing Duration (seconds)" )]
	[DefaultValue( 2.5f ), Range( 0.1f, 10f )]
	public float LandingDuration { get; set; } = 2.5f;

	/// <summary>
	/// Used as the exponent of an ease-out curve and raised to at least 1; with 3, halfway through
	/// the landing the rocket has covered 1 - 0.5^3 = 0.875 of the descent.
	/// </summary>
	[Property, Group( "Landing" ), Title( "Deceleration Sharpness" )]
	[DefaultValue( 3f ), Range( 1f, 6f )]
	public float LandingSharpness { get; set; } = 3f;

	/// <summary>
	/// The z of the result is replaced by the hero's z, so only the horizontal part of this offset
	/// matters.
	/// </summary>
	[Property, Group( "Boarding" ), Title( "Entry Offset From Rocket" )]
	public Vector3 EntryOffset { get; set; } = Vector3.Zero;

	[Property, Group( "Boarding" ), Title( "Hero Walk Speed" )]
	[DefaultValue( 150f )]
	public float HeroWalkSpeed { get; set; } = 150f;

	[Property, Group( "Boarding" ), Title( "Delay Before Takeoff (seconds)" )]
	[DefaultValue( 0.6f ), Range( 0f, 5f )]
	public float TakeoffDelay { get; set; } = 0.6f;

	[Property, Group( "Takeoff" ), Title( "Takeoff Height" )]
	[DefaultValue( 1200f )]
	public float TakeoffHeight { get; set; } = 1200f;

	[Property, Group( "Takeoff" ), Title( "Takeoff Duration (seconds)" )]
	[DefaultValue( 1.5f ), Range( 0.1f, 10f )]
	public float TakeoffDuration { get; set; } = 1.5f;

	/// <summary>
	/// Used as the exponent of an ease-in curve; with 3, halfway through the takeoff the rocket has
	/// risen 0.5^3 = 0.125 of the height, for example 150 of 1200 units.
	/// </summary>
	[Property, Group( "Takeoff" ), Title( "Acceleration Sharpness" )]
	[DefaultValue( 3f ), Range( 1f, 6f )]
	public float TakeoffSharpness { get; set; } = 3f;

	[Property, Group( "UI" ), Title( "UI Fade Duration (seconds)" )]
	[DefaultValue( 1f ), Range( 0f, 5f )]
	public float UiFadeDuration { get; set; } = 1f;

	[Property, Group( "End Screen" ), Title( "Appear Duration (seconds)" )]
	[DefaultValue( 0.8f ), Range( 0f, 5f )]
	public float EndScreenAppearDuration { get; set; } = 0.8f;

	/// <summary>
	/// The EndScreen phase lasts appear plus hold; with the defaults 0.8 + 2.5 = 3.3 seconds before
	/// Finished.
	/// </summary>
	[Property, Group( "End Screen" ), Title( "Hold Duration (seconds)" )]
	[DefaultValue( 2.5f ), Range( 0f, 10f )]
	public float EndScreenHoldDuration { get; set; } = 2.5f;

	/// <summary>
	/// findHero takes the first valid object carrying this tag; a blank tag finds no hero and the
	/// cutscene is skipped.
	/// </summary>
	[Property, Group( "Hero" ), Title( "Hero Tag" )]
	[DefaultValue( "player" )]
	public string HeroTag { get; set; } = "player";

	/// <summary>
	/// Phases run in declaration order. play() only starts from Inactive, and nothing returns to
	/// Inactive, so a component plays its cutscene once.
	/// </summary>
	private enum LoseCutscenePhase
	{
		Inactive,
		RocketLanding,
		HeroWalking,
		WaitingTakeoff,
		RocketTakeoff,
		EndScreen,
		Finished
	}

	private GameObject hero;

	private Vector3 landingPosition;

	private Vector3 rocketStartPosition;

	/// <summary>
	/// Captured when the takeoff delay ends, so the climb starts from wherever the rocket currently
	/// is.
	/// </summary>
	private Vector3 takeoffStartPosition;

	private LoseCutscenePhase phase = LoseCutscenePhase.Inactive;

	/// <summary>
	/// Reset by every beginPhase, whereas elapsedTotal is reset only in play().
	/// </summary>
	private float phaseTime;

	private float elapsedTotal;

	protected override void OnStart()
	{
		// The rocket stays hidden until play() enables it again.
		if ( HideRocketOnStart && Rocket is not null && Rocket.IsValid() )
			Rocket.Enabled = false;
	}

	protected override void OnUpdate()
	{
		if ( phase == LoseCutscenePhase.Inactive || phase == LoseCutscenePhase.Finished )
			return;

		elapsedTotal += RealTime.Delta;
		phaseTime += RealTime.Delta;

		switch ( phase )
		{
			case LoseCutscenePhase.RocketLanding:
				updateLanding();
				break;

			case LoseCutscenePhase.HeroWalking:
				updateHeroWalk();
				break;

			case LoseCutscenePhase.WaitingTakeoff:
				updateTakeoffDelay();
				break;

			case LoseCutscenePhase.RocketTakeoff:
				updateTakeoff();
				break;

			case LoseCutscenePhase.EndScreen:
				updateEndScreen();
				break;
		}
	}

	/// <summary>
	/// Returns false only when the cutscene has already started; a skipped cutscene still returns
	/// true.
	/// </summary>
	public bool play()
	{
		if ( phase != LoseCutscenePhase.Inactive )
			return false;

		hero = findHero();

		if ( hero is null || Rocket is null || !Rocket.IsValid() )
		{
			Log.Warning( "LoseCutscene: hero or rocket is missing, cutscene skipped." );
			// Setting elapsedTotal to the fade duration makes UiFadeFraction 1 at once, and
			// Finished makes the end screen fully shown with no animation.
			elapsedTotal = UiFadeDuration;
			finish();

			return true;
		}

		// Physics is switched off before any position is written, so rigidbodies and colliders are
		// inactive while the cutscene moves objects directly.
		killActiveBoss();
		stopHeroWalk();
		disablePhysics( hero );

		landingPosition = getLandingPosition();
		rocketStartPosition = landingPosition + Vector3.Up * SpawnHeight;

		Rocket.Enabled = true;
		disablePhysics( Rocket );
		Rocket.WorldPosition = rocketStartPosition;

		elapsedTotal = 0f;

		beginPhase( LoseCutscenePhase.RocketLanding );

		return true;
	}

	private void updateEndScreen()
	{
		// With the defaults the phase ends once phaseTime reaches 3.3 seconds.
		if ( phaseTime >= EndScreenAppearDuration + EndScreenHoldDuration )
			finish();
	}

	private void updateLanding()
	{
		var fraction = phaseFraction( LandingDuration );
		var eased = 1f - MathF.Pow( 1f - fraction, MathF.Max( LandingSharpness, 1f ) );

		Rocket.WorldPosition = Vector3.Lerp( rocketStartPosition, landingPosition, eased );

		// On the last frame eased is 1, so the rocket ends exactly on landingPosition before the
		// phase changes.
		if ( fraction >= 1f )
			beginPhase( LoseCutscenePhase.HeroWalking );
	}

	private void updateHeroWalk()
	{
		// If the hero has gone, boarding is skipped and the takeoff countdown starts.
		if ( hero is null || !hero.IsValid() )
		{
			beginPhase( LoseCutscenePhase.WaitingTakeoff );
			return;
		}

		var entry = getEntryPosition();
		var toEntry = entry - hero.WorldPosition;

		// Flattening the vector keeps the walk horizontal.
		toEntry.z = 0f;

		var step = MathF.Max( HeroWalkSpeed, 1f ) * RealTime.Delta;

		// Once the entry point is within one frame's step, the hero boards instead of
		// overshooting; the hero is not moved onto the exact point.
		if ( toEntry.Length <= step )
		{
			boardHero();
			return;
		}

		hero.WorldPosition += toEntry.Normal * step;
	}

	private void updateTakeoffDelay()
	{
		if ( phaseTime < TakeoffDelay )
			return;

		takeoffStartPosition = Rocket.WorldPosition;

		beginPhase( LoseCutscenePhase.RocketTakeoff );
	}

	private void updateTakeoff()
	{
		var fraction = phaseFraction( TakeoffDuration );
		var eased = MathF.Pow( fraction, MathF.Max( TakeoffSharpness, 1f ) );

		Rocket.WorldPosition = takeoffStartPosition + Vector3.Up * (TakeoffHeight * eased);

		if ( fraction < 1f )
			return;

		// Hiding the rocket at the top of its climb is the last change to the scene before the end
		// screen.
		Rocket.Enabled = false;

		beginPhase( LoseCutscenePhase.EndScreen );
	}

	private void boardHero()
	{
		// Disabling the hero is what makes it look as if the hero has entered the rocket.
		if ( hero is not null && hero.IsValid() )
			hero.Enabled = false;

		beginPhase( LoseCutscenePhase.WaitingTakeoff );
	}

	private void beginPhase( LoseCutscenePhase nextPhase )
	{
		phase = nextPhase;
		phaseTime = 0f;
	}

	private void finish()
	{
		phase = LoseCutscenePhase.Finished;
	}

	private float phaseFraction( float duration )
	{
		// A zero duration completes the phase on its first update.
		if ( duration <= 0f )
			return 1f;

		return Math.Clamp( phaseTime / duration, 0f, 1f );
	}

	private GameObject findHero()
	{
		if ( string.IsNullOrWhiteSpace( HeroTag ) )
			return null;

		return Scene.FindAllWithTag( HeroTag )
			.FirstOrDefault( gameObject => gameObject is not null && gameObject.IsValid() );
	}

	private void killActiveBoss()
	{
		foreach ( var boss in Scene.GetAllComponents<IBossSummonData>() )
		{
			if ( !boss.IsBossActive )
				continue;

			var focusTarget = boss.FocusTarget;

			if ( focusTarget is null || !focusTarget.IsValid() )
				continue;

			// Every active boss with a valid focus target is handled, not only the first one;
			// float.MaxValue damage goes to the first Health found on the target or its
			// descendants.
			focusTarget.Components.Get<Health>( FindMode.EverythingInSelfAndDescendants )?.damage( float.MaxValue );
		}
	}

	private void stopHeroWalk()
	{
		// hero is non-null here because play() returns early without it.
		hero.Components.Get<IHeroMovementCommands>( FindMode.EverythingInSelfAndDescendants )?.stopWalk();
	}

	private static void disablePhysics( GameObject root )
	{
		if ( root is null || !root.IsValid() )
			return;

		// The find mode also reaches disabled descendants, so their physics stays off if they are
		// enabled later.
		foreach ( var rigidbody in root.Components.GetAll<Rigidbody>( FindMode.EverythingInSelfAndDescendants ) )
			rigidbody.MotionEnabled = false;

		foreach ( var collider in root.Components.GetAll<Collider>( FindMode.EverythingInSelfAndDescendants ) )
			collider.Enabled = false;
	}

	private Vector3 getLandingPosition()
	{
		if ( LandingPoint is not null && LandingPoint.IsValid() )
			return LandingPoint.WorldPosition;

		// With the default offset, a hero at (100, 0, 0) gives a landing point of (100, 150, 0).
		return hero.WorldPosition + LandingOffset;
	}

	private Vector3 getEntryPosition()
	{
		var entry = Rocket.WorldPosition + EntryOffset;

		entry.z = hero.WorldPosition.z;

		return entry;
	}

	// ICutsceneEffectsData

	public bool IsActive => phase != LoseCutscenePhase.Inactive;

	public bool IsFinished => phase == LoseCutscenePhase.Finished;

	public float UiFadeFraction
	{
		get
		{
			if ( phase == LoseCutscenePhase.Inactive )
				return 0f;

			if ( UiFadeDuration <= 0f )
				return 1f;

			// Because elapsedTotal spans all phases, the fade can outlast the landing; for example
			// 0.5 seconds into the cutscene with a 1 second fade gives 0.5.
			return Math.Clamp( elapsedTotal / UiFadeDuration, 0f, 1f );
		}
	}

	// После поражения музыка остаётся прежней, а экран не затемняется.

	public float MusicVolumeFraction => 1f;

	public float BlackoutFraction => 0f;

	/// <summary>
	/// True only while the rocket is moving; boarding and the takeoff delay count as not burning.
	/// </summary>
	public bool IsRocketBurning =>
		phase == LoseCutscenePhase.RocketLanding || phase == LoseCutscenePhase.RocketTakeoff;

	/// <summary>
	/// Including Finished keeps the result screen up after the cutscene ends.
	/// </summary>
	public bool IsEndScreenActive =>
		phase == LoseCutscenePhase.EndScreen || phase == LoseCutscenePhase.Finished;

	public float EndScreenFraction
	{
		get
		{
			if ( phase == LoseCutscenePhase.Finished )
				return 1f;

			if ( phase != LoseCutscenePhase.EndScreen )
				return 0f;

			if ( EndScreenAppearDuration <= 0f )
				return 1f;

			// For example, 0.4 seconds into the phase with the default 0.8 second appear gives
			// 0.5; during the hold the value stays at 1.
			return Math.Clamp( phaseTime / EndScreenAppearDuration, 0f, 1f );
		}
	}
}
