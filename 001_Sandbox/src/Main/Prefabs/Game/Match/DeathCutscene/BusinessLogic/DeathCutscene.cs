/*
 * Timed death cutscene state machine. play() starts it from Inactive, and OnUpdate then moves it
 * through DeathAnimation, Blackout and BlackHold, each lasting its configured duration, until it
 * reaches Finished. Finished is terminal, and nothing in this class returns the cutscene to
 * Inactive. Other code reads its progress through three fractions. UI fade and music volume follow
 * the total elapsed time, while blackout follows the time spent in the current phase.
 */
using System;
using Sandbox.Main.Prefabs.Game.Match.DeathCutscene.BusinessLogic.Interfaces.Commands;
using Sandbox.Main.Prefabs.Game.Match.DeathCutscene.BusinessLogic.Interfaces.InterfacesData;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Interfaces.InterfacesData;

namespace Sandbox.Main.Prefabs.Game.Match.DeathCutscene.BusinessLogic;

[Title("Death Cutscene")]
[Category("Match")]
public sealed class DeathCutscene : Component, IDeathCutsceneCommands, IDeathCutsceneData, ICutsceneEffectsData
{
    [Property, Group( "Death" ), Range( 0.1f, 10f ), Title( "Death Animation Duration (seconds)" ), Default( 1.5f )]
    public float DeathAnimationDuration { get; set; } = 1.5f;

    [Property, Group( "Blackout" ), Range( 0.1f, 10f ), Title( "Fade To Black Duration (seconds)" ), Default( 1.5f )]
    public float BlackoutDuration { get; set; } = 1.5f;

    [Property, Group( "Blackout" ), Range( 0f, 10f ), Title( "Black Hold Duration (seconds)" ), Default( 2.5f )]
    public float BlackHoldDuration { get; set; } = 2.5f;

    [Property, Group( "UI" ), Range( 0f, 5f ), Title( "UI Fade Duration (seconds)" ), Default( 1f )]
    public float UiFadeDuration { get; set; } = 1f;

    [Property, Group( "Music" ), Range( 0.1f, 10f ), Title( "Music Fade Duration (seconds)" ), Default( 2f )]
    public float MusicFadeDuration { get; set; } = 2f;

    protected override void OnUpdate()
    {
        if ( phase == DeathCutscenePhase.Inactive || phase == DeathCutscenePhase.Finished )
            return;

        // Time is measured with RealTime.Delta rather than scaled game Time.
        elapsedTotal += RealTime.Delta;
        phaseTime += RealTime.Delta;

        switch ( phase )
        {
            case DeathCutscenePhase.DeathAnimation:
                updateDeathAnimation();
                break;

            case DeathCutscenePhase.Blackout:
                updateBlackout();
                break;

            case DeathCutscenePhase.BlackHold:
                updateBlackHold();
                break;
        }
    }

    /// <summary>
    /// Returns false if the cutscene has already started or finished, so it plays at most once per
    /// component.
    /// </summary>
    public bool play()
    {
        if ( phase != DeathCutscenePhase.Inactive )
            return false;

        elapsedTotal = 0f;
        beginPhase( DeathCutscenePhase.DeathAnimation );
        return true;
    }

    private void updateDeathAnimation()
    {
        // With the defaults, the cutscene reaches Finished at the earliest 1.5 + 1.5 + 2.5 = 5.5 s
        // after play.
        if ( phaseTime < DeathAnimationDuration )
            return;

        beginPhase( DeathCutscenePhase.Blackout );
    }

    private void updateBlackout()
    {
        if ( phaseTime < BlackoutDuration )
            return;

        beginPhase( DeathCutscenePhase.BlackHold );
    }

    private void updateBlackHold()
    {
        if ( phaseTime < BlackHoldDuration )
            return;

        phase = DeathCutscenePhase.Finished;
    }

    private void beginPhase( DeathCutscenePhase nextPhase )
    {
        phase = nextPhase;
        // Resetting to zero drops the previous frame's overshoot, so each phase can run slightly
        // longer than its duration.
        phaseTime = 0f;
    }

    public bool IsActive => phase != DeathCutscenePhase.Inactive;

    public bool IsFinished => phase == DeathCutscenePhase.Finished;

    public float UiFadeFraction
    {
        get
        {
            if ( phase == DeathCutscenePhase.Inactive )
                return 0f;

            // The Range allows zero here; zero means the UI is fully faded at once, with no
            // division by zero.
            if ( UiFadeDuration <= 0f )
                return 1f;

            // The UI fade ignores phases; with the default 1 s it completes during DeathAnimation.
            return Math.Clamp( elapsedTotal / UiFadeDuration, 0f, 1f );
        }
    }

    public float MusicVolumeFraction
    {
        get
        {
            if ( phase == DeathCutscenePhase.Inactive )
                return 1f;

            if ( MusicFadeDuration <= 0f )
                return 0f;

            // With a 2 s music fade, 0.5 s after play the volume fraction is 0.75.
            return 1f - Math.Clamp( elapsedTotal / MusicFadeDuration, 0f, 1f );
        }
    }

    public float BlackoutFraction
    {
        get
        {
            switch ( phase )
            {
                case DeathCutscenePhase.Blackout:
                    // With a 1.5 s blackout, 0.75 s into the Blackout phase this gives 0.5.
                    return BlackoutDuration <= 0f
                        ? 1f
                        : Math.Clamp( phaseTime / BlackoutDuration, 0f, 1f );

                case DeathCutscenePhase.BlackHold:
                case DeathCutscenePhase.Finished:
                    return 1f;

                // Inactive and DeathAnimation show no blackout.
                default:
                    return 0f;
            }
        }
    }

    /// <summary>
    /// The default value, Inactive, is the first enum member.
    /// </summary>
    private DeathCutscenePhase phase;
    private float phaseTime;
    private float elapsedTotal;

    private enum DeathCutscenePhase
    {
        Inactive,
        DeathAnimation,
        Blackout,
        BlackHold,
        Finished
    }
}
