/*
 * Plays a credits video while the menu is on its Credits screen, then returns to the main screen
 * when the video ends or is skipped. Every frame, syncWithScreen starts playback on entering
 * Credits and resets it on leaving. startVideo starts the playback logic with a timeout, picks a
 * video path from the main file and its fallbacks, and shows that path through the overlay. While
 * the video plays, Enter or Escape skips it, and menu controller and sprite button components are
 * disabled, then restored afterwards. The playback logic is ticked with a fallback duration taken
 * from the video's length, and finishAndOpenMainMenu is the exit, guarded by the transitioning
 * flag.
 */
using System;
using System.Collections.Generic;
using System.IO;

public sealed class CreditsVideoController : Component
{
    [RequireComponent]
    public MainMenuLogic MainMenuLogic { get; set; }

    [RequireComponent, Property, Hide]
    public CreditsVideoPlaybackLogic PlaybackLogic { get; set; }

    [RequireComponent, Property, Hide]
    public CreditsVideoOverlayRoot OverlayRoot { get; set; }

    [Property, Title( "Video File (path from assets/)" ), Group( "VIDEO" ), DefaultValue( "media/cred.mp4" )]
    public string VideoFile { get; set; } = "media/cred.mp4";

    [Property, Title( "Fallback Video Files" ), Group( "VIDEO" )]
    public List<string> FallbackVideoFiles { get; set; } = new() { "media/credits.webm" };

    [Property, Title( "Mute Video" ), Group( "VIDEO" )]
    public bool MuteVideo { get; set; }

    /// <summary>
    /// Passed to logic.begin as the starting timeout. Once the overlay reports a real length,
    /// syncFallbackDurationFromVideo replaces it every frame.
    /// </summary>
    [Property, Title( "Fallback Timeout (s)" ), Group( "VIDEO" ), DefaultValue( 120f )]
    public float DurationSeconds { get; set; } = 120f;

    /// <summary>
    /// Set from PlaybackLogic and OverlayRoot in startVideo; OnUpdate does nothing with playback
    /// while either is null.
    /// </summary>
    private CreditsVideoPlaybackLogic logic;

    private CreditsVideoOverlayRoot visual;

    /// <summary>
    /// Becomes true only after the overlay has been asked to show a resolved path, so failed starts
    /// leave it false.
    /// </summary>
    private bool started;

    /// <summary>
    /// Blocks re-entry into finishAndOpenMainMenu; resetPlayback clears it again at the end of that
    /// same call.
    /// </summary>
    private bool transitioning;

    /// <summary>
    /// Tracks whether menu components are currently frozen, so freezing happens once per playback
    /// and restoreInput acts only when there is something to restore.
    /// </summary>
    private bool inputSuppressed;

    protected override void OnAwake()
    {
        // Reuses a component already on this object or adds one, so startVideo normally finds
        // both.
        PlaybackLogic ??= Components.Get<CreditsVideoPlaybackLogic>( FindMode.InSelf )
            ?? Components.Create<CreditsVideoPlaybackLogic>();

        OverlayRoot ??= Components.Get<CreditsVideoOverlayRoot>( FindMode.InSelf )
            ?? Components.Create<CreditsVideoOverlayRoot>();
    }

    protected override void OnStart()
    {
        syncWithScreen();
    }

    protected override void OnDestroy()
    {
        // Restoring here keeps menu components from being left disabled if this component goes
        // away mid-playback.
        restoreInput();
    }

    protected override void OnDisabled()
    {
        restoreInput();
    }

    protected override void OnUpdate()
    {
        syncWithScreen();

        // Skip handling runs before the playback checks; a skip resets started, so the guard below
        // then returns for this frame.
        if ( started && !transitioning )
        {
            tickSkipInput();
            suppressInput();
            consumeEscapeInput();
        }

        if ( !started || logic == null || visual == null || transitioning )
            return;

        syncFallbackDurationFromVideo();

        // Once the overlay says the video has ended, skip is called instead of tick, and
        // completion is read from logic.IsCompleted right after either call.
        if ( visual.HasPlaybackFinished )
        {
            logic.skip();
        }
        else
        {
            logic.tick();
        }

        if ( logic.IsCompleted )
            finishAndOpenMainMenu();
    }

    protected override void OnFixedUpdate()
    {
        // Repeats the suppression on the fixed step so that actions and analog input are cleared
        // there as well.
        if ( started && !transitioning )
            suppressInput();
    }

    private void syncWithScreen()
    {
        // A null MainMenuLogic also counts as not being on Credits.
        if ( MainMenuLogic?.CurrentScreen != MenuScreen.Credits )
        {
            if ( started )
            {
                if ( visual != null && visual.IsVisible )
                    visual.hide();
                // resetPlayback does not restore input itself; on the next frame started is false,
                // so the else branch restores it.
                resetPlayback();
            }
            else
                restoreInput();
            return;
        }

        if ( !started )
            startVideo();
    }

    private void startVideo()
    {
        logic = PlaybackLogic;
        visual = OverlayRoot;
        // Without both parts it goes straight back to the main screen, without calling begin or
        // setting started.
        if ( logic == null || visual == null )
        {
            Log.Warning( "CreditsVideoController: Missing logic or visual — returning to main menu." );
            MainMenuLogic?.openMainScreen();
            return;
        }

        logic.begin( DurationSeconds );

        if ( string.IsNullOrWhiteSpace( VideoFile ) )
        {
            Log.Warning( "CreditsVideoController: VideoFile is empty — returning to main menu." );
            finishAndOpenMainMenu();
            return;
        }

        // checkedPaths lists every path the resolver tried, and it is used only in the warning.
        string resolvedPlaybackPath = resolvePlaybackPath( out List<string> checkedPaths );
        if ( resolvedPlaybackPath == null )
        {
            Log.Warning( $"CreditsVideoController: Video not found. Checked: {string.Join( " | ", checkedPaths )}" );
            finishAndOpenMainMenu();
            return;
        }

        Log.Info( $"CreditsVideoController: playing '{resolvedPlaybackPath}'." );
        visual.show( resolvedPlaybackPath, MuteVideo );
        // After a failed start the main screen is opened instead, so the next syncWithScreen does
        // not retry in a loop.
        started = true;
    }

    private void finishAndOpenMainMenu()
    {
        if ( transitioning )
            return;

        transitioning = true;

        if ( visual != null && visual.IsVisible )
            visual.hide();

        // Input is restored before resetPlayback and before the screen change, so frozen menu
        // components are enabled again when the main screen opens.
        restoreInput();

        resetPlayback();
        MainMenuLogic?.openMainScreen();
    }

    private void resetPlayback()
    {
        started = false;
        transitioning = false;
        logic?.clearState();
    }

    private void tickSkipInput()
    {
        if ( !isEnterPressed() && !isEscapePressed() )
            return;

        // The escape flag is cleared so that the press that skipped the video is not seen again as
        // a new escape.
        if ( Input.EscapePressed )
            Input.EscapePressed = false;
        finishAndOpenMainMenu();
    }

    private static bool isEnterPressed()
    {
        // Three key names are tried; any exception from a lookup counts as not pressed.
        try
        {
            return Input.Keyboard.Pressed( "ENTER" )
                || Input.Keyboard.Pressed( "enter" )
                || Input.Keyboard.Pressed( "KP_ENTER" );
        }
        catch ( Exception )
        {
            return false;
        }
    }

    private static bool isEscapePressed()
    {
        if ( Input.EscapePressed )
            return true;

        try
        {
            return Input.Keyboard.Pressed( "ESCAPE" );
        }
        catch ( Exception )
        {
            return false;
        }
    }

    private static void consumeEscapeInput()
    {
        if ( Input.EscapePressed )
            Input.EscapePressed = false;
    }

    /// <summary>
    /// The first call snapshots and disables menu components. Every call also zeroes analog move
    /// and look, clears actions, shows the cursor and disables again any frozen component that was
    /// re-enabled.
    /// </summary>
    private void suppressInput()
    {
        if ( !inputSuppressed )
        {
            freezeInputComponents();
            inputSuppressed = true;
        }

        Input.AnalogMove = default;
        Input.AnalogLook = default;
        Input.ClearActions();
        Mouse.Visibility = MouseVisibility.Visible;
        ensureStillFrozen();
    }

    private void restoreInput()
    {
        if ( !inputSuppressed )
            return;

        restoreInputComponents();
        Mouse.Visibility = MouseVisibility.Auto;
        inputSuppressed = false;
    }

    /// <summary>
    /// Each snapshot keeps the component's earlier Enabled value, so restoring puts each one back
    /// as it was instead of enabling everything.
    /// </summary>
    private readonly List<ComponentSnapshot> frozenComponents = new();

    private struct ComponentSnapshot
    {
        public Component Comp;
        public bool WasEnabled;
    }

    private void freezeInputComponents()
    {
        // Starts from an empty list so that snapshots from an earlier playback cannot leak into
        // this one.
        frozenComponents.Clear();
        freezeComponents<MainMenuController>();
        freezeComponents<MenuSpriteButtonController>();
    }

    private void freezeComponents<T>() where T : Component
    {
        foreach ( T comp in Scene?.GetAllComponents<T>() ?? Array.Empty<T>() )
            freezeComponent( comp );
    }

    private void freezeComponent( Component component )
    {
        // Skips this component so the controller never disables itself.
        if ( component == null || !component.IsValid() || component == this )
            return;

        // A component already recorded is skipped so that its first Enabled value is not
        // overwritten by false.
        if ( frozenComponents.Exists( snapshot => snapshot.Comp == component ) )
            return;

        frozenComponents.Add( new ComponentSnapshot
        {
            Comp = component,
            WasEnabled = component.Enabled
        } );

        component.Enabled = false;
    }

    private void ensureStillFrozen()
    {
        foreach ( ComponentSnapshot snapshot in frozenComponents )
        {
            if ( snapshot.Comp.IsValid() && snapshot.Comp.Enabled )
                snapshot.Comp.Enabled = false;
        }
    }

    private void restoreInputComponents()
    {
        foreach ( ComponentSnapshot snapshot in frozenComponents )
        {
            if ( snapshot.Comp.IsValid() )
                snapshot.Comp.Enabled = snapshot.WasEnabled;
        }

        frozenComponents.Clear();
    }

    private void syncFallbackDurationFromVideo()
    {
        float playbackSeconds = visual.PlaybackDuration;
        // A length of 0.01 or less is treated as not yet known, and the DurationSeconds timeout
        // stays in place. For example, a 90-second video gives a 92-second fallback.
        if ( playbackSeconds <= 0.01f )
            return;

        logic.setFallbackDuration( playbackSeconds + 2f );
    }

    private string resolvePlaybackPath( out List<string> checkedPaths )
    {
        // Candidates are tried in order: VideoFile first, then each non-blank fallback. The result
        // is null when none resolves.
        List<string> candidates = new();
        if ( !string.IsNullOrWhiteSpace( VideoFile ) )
            candidates.Add( VideoFile );

        if ( FallbackVideoFiles != null )
        {
            foreach ( string fallback in FallbackVideoFiles )
            {
                if ( !string.IsNullOrWhiteSpace( fallback ) )
                    candidates.Add( fallback );
            }
        }

        if ( MountedVideoPath.tryResolveAny( candidates, out string resolvedPath, out checkedPaths ) )
            return resolvedPath;

        return null;
    }
}
