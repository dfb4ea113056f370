/*
 * Shows a world-space panel of enemy upgrade options next to a tagged hero and sends the player's
 * click on to the board input. Each frame, OnUpdate looks up any missing board data, input gate
 * and hero references, and hides the panel while a pause menu is visible. Otherwise it copies the
 * options, resizes the WorldPanel, moves the show or hide pose animation forward and rereads the
 * selection gate. A click calls the board input's select. Only a successful selection locks input
 * and starts the hide animation, and finishing that animation disables the panel and unlocks input
 * again. The markup is rebuilt when BuildHash changes, so every value that rendering or pose
 * depends on feeds that hash.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Sandbox.Main.Prefabs.Game.GameState.BusinessLogic.Interfaces;
using Sandbox.Main.Prefabs.Game.GameState.BusinessLogic.Interfaces.InterfacesData;
using Sandbox.Main.Prefabs.Game.Match.PauseMenu.BusinessLogic.Interfaces.InterfacesData;

namespace Sandbox.Main.Prefabs.Game.GameState.Visual.UI;

public class EnemyBoardHud : PanelComponent
{
    /// <summary>
    /// Sibling whose size, scale, alignment, interaction range and enabled state are all driven
    /// from this component.
    /// </summary>
    [RequireComponent] public WorldPanel WorldPanel { get; set; }

    // ==================== WORLD PANEL НАСТРОЙКИ ====================

    [Property, Group( "PLACEMENT" )] public Vector3 WorldOffset { get; set; } = new Vector3( 0f, 0f, 174.69f );
    /// <summary>
    /// Tag used to find the hero the panel is parented to. A parent that carries this tag is
    /// preferred over any other tagged object.
    /// </summary>
    [Property, Group( "PLACEMENT" )] public string HeroTag { get; set; } = "player";

    [Property, Group( "WORLD PANEL" ), Range( 0.2f, 3f )]
    public float PanelScale { get; set; } = 6.5f;

    [Property, Group( "WORLD PANEL" )]
    public Vector2 PanelSize { get; set; } = new Vector2( 700, 620 );

    /// <summary>
    /// When true, the canvas size comes from computePanelSize and PanelSize is ignored.
    /// </summary>
    [Property, Group( "WORLD PANEL" )]
    public bool AutoPanelSize { get; set; } = true;

    /// <summary>
    /// Added on both sides of the computed canvas, so it counts twice in both width and height.
    /// </summary>
    [Property, Group( "WORLD PANEL" )]
    public float CanvasMargin { get; set; } = 80f;

    [Property, Group( "WORLD PANEL" )]
    public bool LookAtCamera { get; set; } = false;

    [Property, Group( "WORLD PANEL" )]
    public WorldPanel.HAlignment HorizontalAlign { get; set; } = WorldPanel.HAlignment.Center;

    [Property, Group( "WORLD PANEL" )]
    public WorldPanel.VAlignment VerticalAlign { get; set; } = WorldPanel.VAlignment.Center;

    /// <summary>
    /// Also written again each time setBoardVisible enables the panel.
    /// </summary>
    [Property, Group( "WORLD PANEL" )]
    public float InteractionRange { get; set; } = 1000f;

    // ==================== АНИМАЦИЯ ====================

    [Property, Group( "ANIMATION" )]
    public bool UseAnimation { get; set; } = false;

    [Property, Group( "ANIMATION" ), Range( 0.05f, 2f )]
    public float ShowAnimDuration { get; set; } = 0.25f;

    [Property, Group( "ANIMATION" ), Range( 0.05f, 2f )]
    public float HideAnimDuration { get; set; } = 0.3f;

    /// <summary>
    /// Start offset of the show animation relative to WorldOffset. The hidden pose uses the same
    /// offset together with ShowStartScale.
    /// </summary>
    [Property, Group( "ANIMATION" )]
    public float ShowStartOffsetX { get; set; } = -50f;

    [Property, Group( "ANIMATION" )]
    public float ShowStartOffsetZ { get; set; } = -50f;

    [Property, Group( "ANIMATION" )]
    public float HideEndOffsetX { get; set; } = 0f;

    /// <summary>
    /// End offset of the hide animation relative to WorldOffset. The Y component of both show and
    /// hide offsets is always zero.
    /// </summary>
    [Property, Group( "ANIMATION" )]
    public float HideEndOffsetZ { get; set; } = 90f;

    /// <summary>
    /// Scale at the start of showing, at the end of hiding and in the hidden pose. The rest scale
    /// is 1.
    /// </summary>
    [Property, Group( "ANIMATION" ), Range( 0.1f, 1f )]
    public float ShowStartScale { get; set; } = 0.55f;

    /// <summary>
    /// Overshoot strength of the scale curve. Hiding uses 60 percent of it.
    /// </summary>
    [Property, Group( "ANIMATION" ), Range( 0f, 3f )]
    public float ScaleBounce { get; set; } = 1.74f;

    // ==================== ВНЕШНИЙ ВИД ПАНЕЛИ ====================

    [Property, Group( "APPEARANCE" )]
    public float OptionWidth { get; set; } = 330f;

    [Property, Group( "APPEARANCE" )]
    public float OptionHeight { get; set; } = 66f;

    [Property, Group( "APPEARANCE" )]
    public float PanelPadding { get; set; } = 14f;

    [Property, Group( "APPEARANCE" )]
    public float PanelBorderRadius { get; set; } = 14f;

    [Property, Group( "APPEARANCE" )]
    public float TitleHeight { get; set; } = 42f;

    [Property, Group( "APPEARANCE" ), Title( "Preview Panel Width" )]
    public float PreviewPanelWidth { get; set; } = 240f;

    // ==================== СОСТОЯНИЕ ====================

    IReadOnlyList<EnemyUpgradeOption> options = new List<EnemyUpgradeOption>();

    /// <summary>
    /// First IEnemyBoardData found in the scene. It also supplies boardInput when the same
    /// component implements IEnemyBoardInput.
    /// </summary>
    IEnemyBoardData boardData;
    IPlayerPauseMenuData pauseMenuData;
    /// <summary>
    /// Null when the board data component does not implement IEnemyBoardInput, and then clicks do
    /// nothing.
    /// </summary>
    IEnemyBoardInput boardInput;
    /// <summary>
    /// Optional. When absent, selection is treated as allowed.
    /// </summary>
    IEnemyBoardInputGate inputGate;

    GameObject heroObject;
    /// <summary>
    /// Size computed this frame. appliedPanelSize holds the last value pushed to the WorldPanel, so
    /// PanelSize is only reassigned on change.
    /// </summary>
    Vector2 currentPanelSize = new Vector2( 700, 620 );
    Vector2 appliedPanelSize;

    /// <summary>
    /// Value from the previous frame, used to detect the frame on which a board appears.
    /// </summary>
    bool boardActive;
    bool showBoard;
    /// <summary>
    /// Set by a successful selection and cleared when the hide finishes or the board goes away.
    /// </summary>
    bool inputLocked;
    /// <summary>
    /// Last answer read from the input gate. It is forced false when a board appears and then read
    /// again later in the same frame.
    /// </summary>
    bool lastCanSelect = true;

    /// <summary>
    /// Progress of the running show or hide, from 0 upward. A value of 1 or more means the show is
    /// complete.
    /// </summary>
    float animProgress = 1f;
    /// <summary>
    /// Opacity written into the root style by every pose.
    /// </summary>
    float componentOpacity;
    /// <summary>
    /// While true, the markup stays rendered even after showBoard or the board itself is gone.
    /// </summary>
    bool isHidingAnim;

    // ==================== РАЗМЕТКА ====================

    protected override void BuildRenderTree( RenderTreeBuilder builder )
    {
        builder.OpenElement( 0, "root", null );
        builder.AddAttribute( 1, "class", RootClass );
        builder.AddAttribute( 2, "style", RootStyle );

        // Board content is emitted only while the board is shown or fading out. Otherwise only the
        // empty root with its opacity style remains.
        if ( showBoard || isHidingAnim )
        {
            builder.AddMarkupContent( 3, "<div class=\"input-blocker\"></div>" );

            builder.OpenElement( 4, "div", null );
            builder.AddAttribute( 5, "class", "enemy-board" );

            builder.OpenElement( 6, "div", null );
            builder.AddAttribute( 7, "class", "enemy-board-panel" );
            builder.AddAttribute( 8, "style", PanelStyle );

            builder.AddMarkupContent( 9, "<div class=\"enemy-board-title\">Усиление врагов</div>\r\n\r\n\t\t\t\t" );

            builder.OpenElement( 10, "div", null );
            builder.AddAttribute( 11, "class", "enemy-board-options" );

            // Each option reuses the same sequence numbers, as the render tree builder expects for
            // elements produced inside a loop.
            for ( var i = 0; i < options.Count; i++ )
            {
                // Copied because the click lambda would otherwise capture the single shared
                // for-loop variable and see its final value.
                var index = i;
                var option = options[i];

                builder.OpenElement( 12, "div", null );
                // Locked options still route clicks to onUpgradeClick, which rejects them.
                builder.AddAttribute( 13, "class", "upgrade " + (IsUpgradeLocked ? "locked" : "") );
                builder.AddAttribute( 14, "style", UpgradeStyle );
                builder.AddAttribute( 15, "onclick", new Action( () => onUpgradeClick( index ) ) );

                builder.OpenElement( 16, "div", null );
                builder.AddAttribute( 17, "class", "upgrade-icon" );
                builder.AddContent( 18, option.Emoji );
                builder.CloseElement();

                builder.AddMarkupContent( 19, "\r\n\t\t\t\t\t\t\t" );

                builder.OpenElement( 20, "div", null );
                builder.AddAttribute( 21, "class", "upgrade-text" );

                builder.OpenElement( 22, "div", null );
                builder.AddAttribute( 23, "class", "upgrade-title" );
                builder.AddContent( 24, option.Title );
                builder.CloseElement();

                builder.AddMarkupContent( 25, "\r\n\t\t\t\t\t\t\t\t" );

                builder.OpenElement( 26, "div", null );
                builder.AddAttribute( 27, "class", "upgrade-desc" );
                builder.AddContent( 28, option.Description );
                builder.CloseElement();

                builder.CloseElement();

                builder.AddMarkupContent( 29, "\r\n\r\n\t\t\t\t\t\t\t" );

                builder.OpenElement( 30, "div", null );
                builder.AddAttribute( 31, "class", "upgrade-preview" );
                builder.AddAttribute( 32, "style", PreviewStyle );

                builder.AddMarkupContent( 33, "<div class=\"preview-title\">При улучшении</div>" );

                if ( option.NextLevelPreview != null )
                {
                    foreach ( var line in option.NextLevelPreview )
                    {
                        builder.OpenElement( 34, "div", null );
                        builder.AddAttribute( 35, "class", "preview-line" );
                        builder.AddContent( 36, line );
                        builder.CloseElement();
                    }
                }

                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    // ==================== ПРОТОКОЛ ЖИЗНИ ====================

    protected override void OnStart()
    {
        base.OnStart();

        ensureReferences();
        // Forced so PanelSize is written on the first frame even if it equals the remembered size.
        applyWorldPanelSettings( true );

        // With animation the panel starts in the hidden pose at zero opacity. Without it the
        // WorldPanel is disabled instead.
        if ( UseAnimation )
            applyHiddenPose();
        else
            setBoardVisible( false );
    }

    protected override void OnUpdate()
    {
        base.OnUpdate();

        ensureReferences();

        // Pause disables the WorldPanel and skips the rest of the frame. Board flags and animation
        // progress are kept, so the next unpaused frame carries on from there.
        if ( isPauseMenuVisible() )
        {
            setBoardVisible( false );
            return;
        }

        updateBoard();
        applyWorldPanelSettings();
        updateComponentAnimation();

        // The cursor is made visible on every frame the board is shown or fading. Nothing in this
        // component hides it again.
        if ( showBoard || isHidingAnim )
            Mouse.Visibility = MouseVisibility.Visible;

        updateInputGateState();
    }

    /// <summary>
    /// HashCode.Combine takes at most eight values, so the inputs are combined in nested groups.
    /// Animation progress is quantized to thousandths, so each animation step produces a new hash
    /// and a rebuild.
    /// </summary>
    protected override int BuildHash() =>
        HashCode.Combine(
            HashCode.Combine(
                HashCode.Combine(
                    HashCode.Combine(
                        showBoard,
                        OptionsHash,
                        PanelScale,
                        PanelSize,
                        LookAtCamera,
                        HorizontalAlign
                    ),
                    VerticalAlign,
                    OptionWidth,
                    OptionHeight,
                    PanelPadding,
                    PanelBorderRadius,
                    WorldOffset
                ),
                AutoPanelSize,
                CanvasMargin,
                currentPanelSize,
                componentOpacity,
                TitleHeight,
                PreviewPanelWidth
            ),
            UseAnimation,
            inputLocked,
            lastCanSelect,
            (int)(animProgress * 1000f),
            isHidingAnim ? 1 : 0
        );

    /// <summary>
    /// Only stores the gate's answer, which IsUpgradeLocked and the hash read. With no gate,
    /// selection stays allowed.
    /// </summary>
    void updateInputGateState()
    {
        var canSelect = inputGate?.CanSelect ?? true;

        if ( canSelect == lastCanSelect ) return;
        lastCanSelect = canSelect;
    }

    void onUpgradeClick( int index )
    {
        // Clicks are ignored after a selection, without a board input, during the hide, or while
        // the gate blocks selection.
        if ( inputLocked || boardInput == null || isHidingAnim || IsUpgradeLocked ) return;

        // A refused selection leaves the board open and unlocked, so the player can click again.
        if ( !boardInput.select( index ) ) return;

        inputLocked = true;
        beginHideAnimation();
    }

    // ==================== WORLD PANEL ====================

    void applyWorldPanelSettings( bool force = false )
    {
        currentPanelSize = AutoPanelSize ? computePanelSize() : PanelSize;

        WorldPanel.LookAtCamera = LookAtCamera;
        WorldPanel.HorizontalAlign = HorizontalAlign;
        WorldPanel.VerticalAlign = VerticalAlign;
        WorldPanel.RenderScale = PanelScale;
        WorldPanel.InteractionRange = InteractionRange;

        // Only PanelSize is guarded by a change check. The other settings are written every frame.
        if ( force || appliedPanelSize != currentPanelSize )
        {
            WorldPanel.PanelSize = currentPanelSize;
            appliedPanelSize = currentPanelSize;
        }
    }

    /// <summary>
    /// Width is the option column plus two preview widths plus margins. Height is the title plus
    /// one row per option. With defaults and three options, width is 380 + 160 + 528 = 1068 and
    /// height is 42 + 3 × 76 + 28 + 6 + 160 = 464.
    /// </summary>
    Vector2 computePanelSize()
    {
        // With no options, three rows are assumed.
        var upgradesCount = options.Count > 0 ? options.Count : 3;
        // Same formula as boardContentWidth, so the canvas and the panel width are built from the
        // same numbers.
        var optionBlockW = OptionWidth + 16f + PanelPadding * 2f + 6f;
        var optionsBlockH = TitleHeight + upgradesCount * (OptionHeight + 10f) + PanelPadding * 2f + 6f;
        var previewBlockW = (PreviewPanelWidth + 24f) * 2f;

        var totalW = optionBlockW + CanvasMargin * 2f + previewBlockW;
        var totalH = optionsBlockH + CanvasMargin * 2f;

        return new Vector2( totalW, totalH );
    }

    /// <summary>
    /// Runs every frame but only searches for a reference that is missing. The hero is searched for
    /// again if it has been destroyed.
    /// </summary>
    void ensureReferences()
    {
        if ( boardData == null )
        {
            // Takes the first component found and stops. Any other board components are ignored.
            foreach ( var data in Scene.GetAllComponents<IEnemyBoardData>() )
            {
                boardData = data;
                boardInput = data as IEnemyBoardInput;
                break;
            }
        }

        // A gate on this same object, enabled or disabled, is preferred over one elsewhere in the
        // scene.
        if ( inputGate == null )
            inputGate = GameObject.Components.Get<IEnemyBoardInputGate>( FindMode.EverythingInSelf );

        if ( inputGate == null )
            inputGate = Scene.GetAllComponents<IEnemyBoardInputGate>().FirstOrDefault();

        if ( heroObject == null || !heroObject.IsValid() )
        {
            // The current parent is kept if it carries the hero tag. Otherwise the first valid
            // tagged object in the scene is used.
            if ( GameObject.Parent != null && GameObject.Parent.IsValid() && GameObject.Parent.Tags.Has( HeroTag ) )
                heroObject = GameObject.Parent;
            else
            {
                foreach ( var hero in Scene.FindAllWithTag( HeroTag ) )
                {
                    if ( hero == null || !hero.IsValid() ) continue;
                    heroObject = hero;
                    break;
                }
            }
        }

        attachToHero();
    }

    void attachToHero()
    {
        if ( heroObject == null || !heroObject.IsValid() ) return;
        if ( GameObject.Parent == heroObject ) return;

        // World position is kept while reparenting, then the local transform is reset so the panel
        // sits at WorldOffset from the hero with no rotation or scale of its own.
        GameObject.SetParent( heroObject, keepWorldPosition: true );
        GameObject.LocalRotation = Rotation.Identity;
        GameObject.LocalScale = Vector3.One;
        GameObject.LocalPosition = WorldOffset;
    }

    void updateBoard()
    {
        bool prevActive = boardActive;

        boardActive = boardData != null && boardData.HasBoard;

        if ( !boardActive )
        {
            // If the board disappears during a hide, the hide is allowed to finish and
            // finishHideAnimation does the cleanup.
            if ( !isHidingAnim )
            {
                showBoard = false;
                inputLocked = false;
                setBoardVisible( false );
            }
            return;
        }

        // Options are read again every frame. OptionsHash turns changes in titles or emojis into a
        // rebuild.
        options = boardData.Options;
        showBoard = options.Count > 0;

        // On the frame a board appears, stale locks are cleared and lastCanSelect is set false.
        // updateInputGateState then reads the gate again later in this frame.
        if ( !prevActive && boardActive )
        {
            inputLocked = false;
            lastCanSelect = false;
        }

        setBoardVisible( showBoard || isHidingAnim );

        // Without animation the panel snaps to the rest pose. A hide already in progress is left
        // to updateComponentAnimation.
        if ( !UseAnimation )
        {
            if ( showBoard && !isHidingAnim )
                applyRestPose();
            return;
        }

        // The show animation starts only on this rising edge, not on every frame the board is
        // active.
        if ( !prevActive && boardActive )
            beginShowAnimation();
    }

    void setBoardVisible( bool visible )
    {
        if ( WorldPanel == null ) return;
        WorldPanel.Enabled = visible;

        if ( visible )
            WorldPanel.InteractionRange = InteractionRange;
    }

    /// <summary>
    /// With no pause menu data found, the search repeats each frame and the board counts as
    /// unpaused.
    /// </summary>
    bool isPauseMenuVisible()
    {
        pauseMenuData ??= Scene.GetAllComponents<IPlayerPauseMenuData>().FirstOrDefault();
        return pauseMenuData?.IsVisible ?? false;
    }

    /// <summary>
    /// Resets progress and applies the start pose at once, before the first animation step.
    /// </summary>
    void beginShowAnimation()
    {
        isHidingAnim = false;
        animProgress = 0f;
        applyShowPose( 0f );
    }

    void beginHideAnimation()
    {
        isHidingAnim = true;
        animProgress = 0f;
    }

    /// <summary>
    /// Ends the hide by disabling the panel, moving it to the hidden pose and clearing the lock for
    /// the next board.
    /// </summary>
    void finishHideAnimation()
    {
        isHidingAnim = false;
        showBoard = false;
        setBoardVisible( false );
        applyHiddenPose();
        inputLocked = false;
    }

    void updateComponentAnimation()
    {
        // Without a valid hero no pose is applied and progress does not advance.
        if ( heroObject == null || !heroObject.IsValid() ) return;

        if ( isHidingAnim )
        {
            // Progress grows by real elapsed time divided by the duration, with the duration
            // floored at 0.01. At 0.3 seconds and 60 frames per second, each frame adds about
            // 0.056, so the hide takes 18 frames.
            animProgress += RealTime.Delta / MathF.Max( HideAnimDuration, 0.01f );
            var t = easeIn( MathF.Min( animProgress, 1f ) );
            applyHidePose( t );

            if ( animProgress >= 1f )
                finishHideAnimation();
            return;
        }

        // The hide branch above runs even when UseAnimation is off, so a selection always fades
        // out.
        if ( !UseAnimation )
        {
            if ( showBoard ) applyRestPose();
            else applyHiddenPose();
            return;
        }

        if ( !showBoard )
        {
            applyHiddenPose();
            return;
        }

        if ( animProgress < 1f )
        {
            animProgress += RealTime.Delta / MathF.Max( ShowAnimDuration, 0.01f );
            var t = easeOut( MathF.Min( animProgress, 1f ) );
            applyShowPose( t );
        }
        else
            applyRestPose();
    }

    Vector3 showStartOffset => new Vector3( ShowStartOffsetX, 0f, ShowStartOffsetZ );
    Vector3 hideEndOffset => new Vector3( HideEndOffsetX, 0f, HideEndOffsetZ );

    /// <summary>
    /// At t = 0 this gives the hidden offset and scale at zero opacity, and at t = 1 the rest pose.
    /// Opacity follows the eased offset curve, while scale uses the overshooting curve.
    /// </summary>
    void applyShowPose( float t )
    {
        var eased = easeOut( t );
        var easedScale = easeOutBack( t, ScaleBounce );

        var offset = Vector3.Lerp( showStartOffset, Vector3.Zero, eased, true );
        // With defaults at t = 0.8 the curve gives about 1.048, so scale is about 1.02 before it
        // settles at 1.
        var scale = ShowStartScale + (1f - ShowStartScale) * easedScale;

        applyComponentPose( offset, scale, eased );
    }

    void applyHidePose( float t )
    {
        var eased = easeIn( t );
        // The weaker back curve dips below zero early, so the panel grows slightly before
        // shrinking. At t = 0.3 the curve is about -0.039 and scale is about 1.017.
        var easedScale = easeInBack( t, ScaleBounce * 0.6f );

        var offset = Vector3.Lerp( Vector3.Zero, hideEndOffset, eased, true );
        var scale = 1f + (ShowStartScale - 1f) * easedScale;

        // Opacity falls as the offset curve rises and reaches 0 at t = 1.
        applyComponentPose( offset, scale, 1f - eased );
    }

    void applyRestPose()
    {
        applyComponentPose( Vector3.Zero, 1f, 1f );
    }

    /// <summary>
    /// The stored opacity reaches the markup through RootStyle and BuildHash.
    /// </summary>
    void applyComponentPose( Vector3 localOffset, float scale, float opacity )
    {
        componentOpacity = opacity;

        // When parented to the hero, local coordinates are used. Otherwise the panel follows the
        // hero's world position, or keeps its own position if there is no hero.
        if ( GameObject.Parent == heroObject )
        {
            GameObject.LocalPosition = WorldOffset + localOffset;
            GameObject.LocalScale = Vector3.One * scale;
            return;
        }

        if ( heroObject != null && heroObject.IsValid() )
            GameObject.WorldPosition = heroObject.WorldPosition + WorldOffset + localOffset;
        GameObject.LocalScale = Vector3.One * scale;
    }

    void applyHiddenPose()
    {
        applyComponentPose( showStartOffset, ShowStartScale, 0f );
    }

    /// <summary>
    /// Quadratic curves, so easeOut(0.5) = 0.75 and easeIn(0.5) = 0.25.
    /// </summary>
    static float easeOut( float t ) => 1f - (1f - t) * (1f - t);
    static float easeIn( float t ) => t * t;

    /// <summary>
    /// Returns 0 at t = 0 and 1 at t = 1, and overshoots above 1 in between when amount is
    /// positive.
    /// </summary>
    static float easeOutBack( float t, float amount )
    {
        var c1 = amount + 1f;
        var x = t - 1f;
        return 1f + c1 * x * x * x + amount * x * x;
    }

    /// <summary>
    /// Returns 0 at t = 0 and 1 at t = 1, and dips below 0 early when amount is positive.
    /// </summary>
    static float easeInBack( float t, float amount )
    {
        return (amount + 1f) * t * t * t - amount * t * t;
    }

    /// <summary>
    /// Numbers use the invariant culture, so the CSS always gets a dot as the decimal separator.
    /// </summary>
    string UpgradeStyle =>
        $"width: {OptionWidth.ToString( System.Globalization.CultureInfo.InvariantCulture )}px;" +
        $" height: {OptionHeight.ToString( System.Globalization.CultureInfo.InvariantCulture )}px;";

    string PreviewStyle =>
        $"width: {PreviewPanelWidth.ToString( System.Globalization.CultureInfo.InvariantCulture )}px;";

    string PanelStyle =>
        $"width: {boardContentWidth.ToString( System.Globalization.CultureInfo.InvariantCulture )}px;" +
        $" padding: {PanelPadding.ToString( System.Globalization.CultureInfo.InvariantCulture )}px;" +
        $" border-radius: {PanelBorderRadius.ToString( System.Globalization.CultureInfo.InvariantCulture )}px;";

    float boardContentWidth => OptionWidth + 16f + PanelPadding * 2f + 6f;

    string RootStyle =>
        "width: 100%; height: 100%; opacity: " +
        componentOpacity.ToString( System.Globalization.CultureInfo.InvariantCulture ) + ";";

    /// <summary>
    /// The interactive class is present only while options are shown and no selection is pending.
    /// </summary>
    string RootClass
    {
        get
        {
            if ( !showBoard || inputLocked ) return "";
            return "interactive";
        }
    }

    /// <summary>
    /// Options are locked after a selection or while the gate reports that selection is not
    /// allowed.
    /// </summary>
    bool IsUpgradeLocked => inputLocked || !lastCanSelect;

    /// <summary>
    /// Combines only titles and emojis, so a change limited to descriptions or preview lines leaves
    /// this hash unchanged.
    /// </summary>
    int OptionsHash
    {
        get
        {
            var hash = 1;
            foreach ( var opt in options )
                hash = HashCode.Combine( hash, opt.Title, opt.Emoji );
            return hash;
        }
    }
}
