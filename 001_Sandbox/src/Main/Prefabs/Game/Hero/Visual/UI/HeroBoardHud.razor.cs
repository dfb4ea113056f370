/*
 * Shows a hero's upgrade choices as a floating world-space panel of cards that animates in and out
 * beside the hero. Each update it finds the board data and the hero object, does nothing more
 * while a pause menu is visible, copies the options and chosen index from the board data, resizes
 * the world panel, then moves, scales and fades the panel. A show animation starts when the board
 * data turns active, and a hide animation starts when it reports closing. hideCompleted keeps the
 * cards hidden until the next activation, and BuildHash folds in every visual input so the panel
 * re-renders when any of them changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.AspNetCore.Components.Rendering;
using Sandbox;
using Sandbox.Main.Prefabs.Game.Hero.BusinessLogic.Interfaces.InterfacesData;
using Sandbox.Main.Prefabs.Game.Match.PauseMenu.BusinessLogic.Interfaces.InterfacesData;

namespace Sandbox.Main.Prefabs.Game.Hero.Visual.UI;

public class HeroBoardHud : PanelComponent, Sandbox.Internal.IUpdateSubscriber
{

    [RequireComponent]
    public WorldPanel WorldPanel { get; set; }

    [Property, Group("PLACEMENT")]
    public Vector3 WorldOffset { set; get; } = new( 0f, 0f, 140f );

    [Property, Group("PLACEMENT"), DefaultValue("player")]
    public string HeroTag { set; get; } = "player";

    [Property, Group("WORLD PANEL"), Range( 0.2f, 3f ), DefaultValue( 0.7f )]
    public float PanelScale { set; get; } = 0.7f;

    [Property, Group("WORLD PANEL")]
    public Vector2 PanelSize { set; get; } = new( 700f, 520f );

    [Property, Group("WORLD PANEL"), DefaultValue( true )]
    public bool AutoPanelSize { set; get; } = true;

    [Property, Group("WORLD PANEL"), DefaultValue( 80f )]
    public float CanvasMargin { set; get; } = 80f;

    [Property, Group("WORLD PANEL"), DefaultValue( true )]
    public bool LookAtCamera { set; get; } = true;

    [Property, Group("WORLD PANEL"), DefaultValue( WorldPanel.HAlignment.Center )]
    public WorldPanel.HAlignment HorizontalAlign { set; get; } = WorldPanel.HAlignment.Center;

    [Property, Group("WORLD PANEL"), DefaultValue( WorldPanel.VAlignment.Center )]
    public WorldPanel.VAlignment VerticalAlign { set; get; } = WorldPanel.VAlignment.Center;

    [Property, Group("ANIMATION"), Range( 0.05f, 2f ), DefaultValue( 0.35f )]
    public float ShowAnimDuration { set; get; } = 0.35f;

    [Property, Group("ANIMATION"), Range( 0.05f, 2f ), DefaultValue( 0.35f )]
    public float HideAnimDuration { set; get; } = 0.35f;

    /// <summary>
    /// Together with ShowStartOffsetZ this is where the show animation starts and where the hidden
    /// pose rests.
    /// </summary>
    [Property, Group("ANIMATION"), DefaultValue( 120f )]
    public float ShowStartOffsetX { set; get; } = 120f;

    [Property, Group("ANIMATION"), DefaultValue( -70f )]
    public float ShowStartOffsetZ { set; get; } = -70f;

    [Property, Group("ANIMATION"), DefaultValue( 120f )]
    public float HideEndOffsetX { set; get; } = 120f;

    /// <summary>
    /// Used directly as the Z component of the hide end offset, not added to anything.
    /// </summary>
    [Property, Group("ANIMATION"), DefaultValue( 90f )]
    public float HideExtraOffsetZ { set; get; } = 90f;

    /// <summary>
    /// Scale at the start of showing, at the end of hiding, and in the hidden pose.
    /// </summary>
    [Property, Group("ANIMATION"), Range( 0.1f, 1f ), DefaultValue( 0.55f )]
    public float ShowStartScale { set; get; } = 0.55f;

    /// <summary>
    /// Overshoot amount for the show scale curve; hiding uses 60% of it.
    /// </summary>
    [Property, Group("ANIMATION"), Range( 0f, 3f ), DefaultValue( 1.2f )]
    public float ScaleBounce { set; get; } = 1.2f;

    [Property, Group("ANIMATION"), Range( 0f, 1f ), DefaultValue( 0.3f )]
    public float FadedOpacity { set; get; } = 0.3f;

    [Property, Group("APPEARANCE"), DefaultValue( 330f )]
    public float OptionWidth { set; get; } = 330f;

    [Property, Group("APPEARANCE"), DefaultValue( 66f )]
    public float OptionHeight { set; get; } = 66f;

    [Property, Group("APPEARANCE"), DefaultValue( 14f )]
    public float PanelPadding { set; get; } = 14f;

    [Property, Group("APPEARANCE"), DefaultValue( 14f )]
    public float PanelBorderRadius { set; get; } = 14f;

    [Property, Group("APPEARANCE"), Title("Preview Panel Width"), DefaultValue( 240f )]
    public float PreviewPanelWidth { set; get; } = 240f;

    private IHeroBoardData boardData;

    private IPlayerPauseMenuData pauseMenuData;

    private GameObject heroObject;

    /// <summary>
    /// Starts empty so Count and OptionsHash work before any board data arrives.
    /// </summary>
    private IReadOnlyList<HeroUpgradeOption> options = new List<HeroUpgradeOption>();

    private Vector2 currentPanelSize = new( 700f, 520f );

    /// <summary>
    /// Last size pushed to WorldPanel, so PanelSize is only reassigned when the computed size
    /// changes.
    /// </summary>
    private Vector2 appliedPanelSize;

    /// <summary>
    /// Value of HasBoard from the previous update, used to detect the inactive-to-active edge that
    /// starts the show animation.
    /// </summary>
    private bool boardActive;

    private bool showBoard;

    private bool isHidingAnim;

    /// <summary>
    /// Set when a hide finishes and blocks showBoard until beginShowAnimation clears it.
    /// </summary>
    private bool hideCompleted;

    /// <summary>
    /// Starts at 1 so no show animation plays until one is begun; it can overshoot 1 and is clamped
    /// where used.
    /// </summary>
    private float animProgress = 1f;

    /// <summary>
    /// Written by applyComponentPose and emitted through RootStyle, so the whole panel fades with
    /// the animation.
    /// </summary>
    private float componentOpacity;

    /// <summary>
    /// -1 means no option is chosen yet.
    /// </summary>
    private int chosenIndex = -1;

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator in CSS whatever the locale.
    /// </summary>
    private string PreviewStyle => "width: " + PreviewPanelWidth.ToString( CultureInfo.InvariantCulture ) + "px;";

    private Vector3 showStartOffset => new( ShowStartOffsetX, 0f, ShowStartOffsetZ );

    private Vector3 hideEndOffset => new( HideEndOffsetX, 0f, HideExtraOffsetZ );

    private string RootStyle =>
        $"width: {currentPanelSize.x.ToString( CultureInfo.InvariantCulture )}px;" +
        $" height: {currentPanelSize.y.ToString( CultureInfo.InvariantCulture )}px;" +
        $" opacity: {componentOpacity.ToString( CultureInfo.InvariantCulture )};";

    private string PanelStyle =>
        $"padding: {PanelPadding.ToString( CultureInfo.InvariantCulture )}px;" +
        $" border-radius: {PanelBorderRadius.ToString( CultureInfo.InvariantCulture )}px;";

    /// <summary>
    /// Combines title and emoji of each option in order; descriptions and preview lines are not
    /// part of the hash, so changing only those does not alter it.
    /// </summary>
    private int OptionsHash
    {
        get
        {
            int h = 1;
            foreach ( var o in options )
                h = HashCode.Combine( h, o.Title, o.Emoji );
            return h;
        }
    }

    protected override void BuildRenderTree( RenderTreeBuilder builder )
    {
        // The root is always emitted so its size and opacity style apply even when no cards are
        // drawn.
        builder.OpenElement( 0, "root", null );
        builder.AddAttribute( 1, "style", RootStyle );

        if ( showBoard )
        {
            builder.OpenElement( 2, "div", null );
            builder.AddAttribute( 3, "class", "hero-board" );

            builder.OpenElement( 4, "div", null );
            builder.AddAttribute( 5, "class", "hero-board-panel" );
            builder.AddAttribute( 6, "style", PanelStyle );

            builder.OpenElement( 7, "div", null );
            builder.AddAttribute( 8, "class", "hero-board-options" );

            for ( int i = 0; i < options.Count; i++ )
            {
                var option = options[i];
                // With chosenIndex 1 and three options the states are faded, chosen, faded; with
                // -1 every state is empty.
                string state = chosenIndex < 0 ? "" : i == chosenIndex ? "chosen" : "faded";

                builder.OpenElement( 9, "div", null );
                builder.AddAttribute( 10, "class", "upgrade " + state );
                builder.AddAttribute( 11, "style", GetUpgradeStyle( state ) );

                builder.OpenElement( 12, "div", null );
                builder.AddAttribute( 13, "class", "upgrade-icon" );
                builder.AddContent( 14, option.Emoji );
                builder.CloseElement();

                builder.AddMarkupContent( 15, "\r\n\t\t\t\t\t\t\t" );

                builder.OpenElement( 16, "div", null );
                builder.AddAttribute( 17, "class", "upgrade-text" );

                builder.OpenElement( 18, "div", null );
                builder.AddAttribute( 19, "class", "upgrade-title" );
                builder.AddContent( 20, option.Title );
                builder.CloseElement();

                builder.AddMarkupContent( 21, "\r\n\t\t\t\t\t\t\t\t" );

                builder.OpenElement( 22, "div", null );
                builder.AddAttribute( 23, "class", "upgrade-desc" );
                builder.AddContent( 24, option.Description );
                builder.CloseElement();

                builder.CloseElement();

                builder.AddMarkupContent( 25, "\r\n\r\n\t\t\t\t\t\t\t" );

                builder.OpenElement( 26, "div", null );
                builder.AddAttribute( 27, "class", "upgrade-preview" );
                builder.AddAttribute( 28, "style", PreviewStyle );
                builder.AddMarkupContent( 29, "<div class=\"preview-title\">При улучшении</div>" );

                // A null preview leaves only the heading in the preview block.
                if ( option.NextLevelPreview != null )
                {
                    foreach ( string line in option.NextLevelPreview )
                    {
                        builder.OpenElement( 30, "div", null );
                        builder.AddAttribute( 31, "class", "preview-line" );
                        builder.AddContent( 32, line );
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

    protected override void OnStart()
    {
        base.OnStart();

        // Force pushes the size even if it matches the default appliedPanelSize; the panel starts
        // disabled and in the hidden pose so nothing shows before data arrives.
        ensureReferences();
        applyWorldPanelSettings( force: true );
        setWorldPanelInteractive( interactive: false );
        applyHiddenPose();
    }

    protected override void OnUpdate()
    {
        base.OnUpdate();

        ensureReferences();
        // Returning here freezes animProgress and board state while paused; changes are picked up
        // on the first unpaused update.
        if ( isPauseMenuVisible() )
        {
            setWorldPanelInteractive( false );
            return;
        }

        updateBoard();
        applyWorldPanelSettings();
        updateComponentAnimation();
    }

    /// <summary>
    /// Nested because HashCode.Combine takes at most eight values. Progress is scaled and
    /// truncated, e.g. 0.3456 becomes 345, so the hash changes as the animation advances.
    /// </summary>
    protected override int BuildHash() => HashCode.Combine(
        HashCode.Combine(
            HashCode.Combine(
                HashCode.Combine(
                    showBoard,
                    chosenIndex,
                    OptionsHash,
                    PanelScale,
                    PanelSize,
                    LookAtCamera,
                    HorizontalAlign ),
                VerticalAlign,
                FadedOpacity,
                OptionWidth,
                OptionHeight,
                PanelPadding,
                PanelBorderRadius,
                WorldOffset ),
            AutoPanelSize,
            CanvasMargin,
            currentPanelSize,
            componentOpacity,
            PreviewPanelWidth ),
        (int)(animProgress * 1000f),
        isHidingAnim ? 1 : 0
    );

    private void applyWorldPanelSettings( bool force = false )
    {
        // Settings are copied every call; only the size assignment is guarded.
        currentPanelSize = AutoPanelSize ? computePanelSize() : PanelSize;

        WorldPanel.LookAtCamera = LookAtCamera;
        WorldPanel.HorizontalAlign = HorizontalAlign;
        WorldPanel.VerticalAlign = VerticalAlign;
        WorldPanel.RenderScale = PanelScale;
        if ( force || appliedPanelSize != currentPanelSize )
        {
            WorldPanel.PanelSize = currentPanelSize;
            appliedPanelSize = currentPanelSize;
        }
    }

    /// <summary>
    /// With the defaults and three options (also used when there are none): card width 330+16+28+6
    /// = 380, card height 3×76+28+6 = 262, preview extra (240+24)×2 = 528, giving 380+160+528 =
    /// 1068 by 262+160 = 422.
    /// </summary>
    private Vector2 computePanelSize()
    {
        int n = options.Count > 0 ? options.Count : 3;
        float cardWidth = OptionWidth + 16f + PanelPadding * 2f + 6f;
        float cardHeight = n * ( OptionHeight + 10f ) + PanelPadding * 2f + 6f;
        float previewExtra = ( PreviewPanelWidth + 24f ) * 2f;
        return new Vector2(
            cardWidth + CanvasMargin * 2f + previewExtra,
            cardHeight + CanvasMargin * 2f
        );
    }

    /// <summary>
    /// Board data is looked up on the parent first, then anywhere in the scene, and retried every
    /// update while null; the hero is kept while valid and otherwise re-searched, staying null if
    /// nothing matches.
    /// </summary>
    private void ensureReferences()
    {
        if ( boardData == null )
        {
            boardData = GameObject.Parent?.Components.Get<IHeroBoardData>( FindMode.EverythingInSelf );
        }

        if ( boardData == null )
        {
            boardData = Scene.GetAllComponents<IHeroBoardData>().FirstOrDefault();
        }

        if ( heroObject is not null && heroObject.IsValid() )
            return;

        if ( GameObject.Parent is not null && GameObject.Parent.IsValid() && GameObject.Parent.Tags.Has( HeroTag ) )
        {
            heroObject = GameObject.Parent;
            return;
        }

        foreach ( GameObject obj in Scene.FindAllWithTag( HeroTag ) )
        {
            if ( obj is not null && obj.IsValid() )
            {
                heroObject = obj;
                break;
            }
        }
    }

    private void updateBoard()
    {
        bool wasActive = boardActive;

        // With no data or no board, a running hide keeps showBoard and the panel enabled so it can
        // finish.
        if ( boardData == null )
        {
            boardActive = false;
            if ( !isHidingAnim )
                showBoard = false;
            setWorldPanelInteractive( isHidingAnim );
            return;
        }

        boardActive = boardData.HasBoard;
        if ( !boardActive )
        {
            if ( !isHidingAnim )
                showBoard = false;
            setWorldPanelInteractive( isHidingAnim );
            return;
        }

        options = boardData.Options;
        chosenIndex = boardData.ChosenIndex;
        // Cards are hidden when there are no options or a hide already completed.
        showBoard = options.Count > 0 && !hideCompleted;
        setWorldPanelInteractive( showBoard || isHidingAnim );

        // wasActive was captured before boardActive was refreshed, so this fires once per
        // activation.
        if ( !wasActive && boardActive )
            beginShowAnimation();

        // IsClosing is polled every update; the two flags make the hide start only once.
        if ( boardData.IsClosing && !isHidingAnim && !hideCompleted )
            beginHideAnimation();
    }

    private void beginShowAnimation()
    {
        isHidingAnim = false;
        // Clearing hideCompleted here is what lets a board be shown again after a finished hide.
        hideCompleted = false;
        animProgress = 0f;
        setWorldPanelInteractive( true );
        applyShowPose( 0f );
    }

    private void setWorldPanelInteractive( bool interactive )
    {
        // Disabling leaves InteractionRange as it was; it is only set when enabling.
        if ( WorldPanel is null )
            return;

        WorldPanel.Enabled = interactive;
        if ( interactive )
            WorldPanel.InteractionRange = 1000f;
    }

    private bool isPauseMenuVisible()
    {
        // Cached after the first hit; with none in the scene the pause menu counts as not visible.
        if ( pauseMenuData == null )
            pauseMenuData = Scene.GetAllComponents<IPlayerPauseMenuData>().FirstOrDefault();

        return pauseMenuData?.IsVisible == true;
    }

    /// <summary>
    /// showBoard is left unchanged so the cards keep rendering while they animate out.
    /// </summary>
    private void beginHideAnimation()
    {
        isHidingAnim = true;
        animProgress = 0f;
    }

    private void updateComponentAnimation()
    {
        // Without a hero no pose is applied at all, so the panel stays where it last was.
        if ( heroObject is null || !heroObject.IsValid() )
            return;

        if ( !showBoard && !isHidingAnim )
        {
            applyHiddenPose();
            return;
        }

        if ( isHidingAnim )
        {
            // At 0.35 s and a 1/60 s frame this adds about 0.048 per update, roughly 21 updates;
            // the 0.01 floor avoids dividing by zero.
            animProgress += Time.Delta / MathF.Max( HideAnimDuration, 0.01f );
            // applyHidePose eases its input again, so at progress 0.5 the position factor is 0.25
            // squared, 0.0625.
            float t = easeIn( MathF.Min( animProgress, 1f ) );
            applyHidePose( t );

            if ( animProgress >= 1f )
            {
                // Completion resets to the hidden pose and disables the panel until the next
                // activation.
                isHidingAnim = false;
                hideCompleted = true;
                showBoard = false;
                setWorldPanelInteractive( false );
                applyHiddenPose();
            }

            return;
        }

        if ( animProgress < 1f )
        {
            animProgress += Time.Delta / MathF.Max( ShowAnimDuration, 0.01f );
            float t = easeOut( MathF.Min( animProgress, 1f ) );
            applyShowPose( t );
            return;
        }

        // Once the show animation reaches 1 the rest pose is reapplied each update.
        applyRestPose();
    }

    private void applyShowPose( float t )
    {
        // Opacity follows positionT. At t 0 this gives showStartOffset, ShowStartScale and opacity
        // 0; at t 1 it gives zero offset, scale 1 and opacity 1.
        float positionT = easeOut( t );
        // The back curve overshoots: with amount 1.2 at t 0.8 it is about 1.030, so the scale
        // reaches about 1.064 before settling to 1.
        float scaleT = easeOutBack( t, ScaleBounce );

        Vector3 offset = Vector3.Lerp( showStartOffset, Vector3.Zero, positionT, true );
        float scale = ShowStartScale + ( 1f - ShowStartScale ) * scaleT;

        applyComponentPose( offset, scale, positionT );
    }

    private void applyHidePose( float t )
    {
        float positionT = easeIn( t );
        // The back curve first dips below zero: with amount 0.72 at t 0.3 it is about -0.018, so
        // the scale grows to about 1.008 before shrinking.
        float scaleT = easeInBack( t, ScaleBounce * 0.6f );

        Vector3 offset = Vector3.Lerp( Vector3.Zero, hideEndOffset, positionT, true );
        float scale = 1f + ( ShowStartScale - 1f ) * scaleT;

        applyComponentPose( offset, scale, 1f - positionT );
    }

    private void applyRestPose()
    {
        applyComponentPose( Vector3.Zero, 1f, 1f );
    }

    /// <summary>
    /// When parented to the hero the offset is local; otherwise the panel follows the hero in world
    /// space, and with no valid hero only the scale changes.
    /// </summary>
    private void applyComponentPose( Vector3 localOffset, float scale, float opacity )
    {
        componentOpacity = opacity;

        if ( GameObject.Parent == heroObject )
        {
            GameObject.LocalPosition = WorldOffset + localOffset;
            GameObject.LocalScale = Vector3.One * scale;
            return;
        }

        if ( heroObject is not null && heroObject.IsValid() )
            GameObject.WorldPosition = heroObject.WorldPosition + WorldOffset + localOffset;
        GameObject.LocalScale = Vector3.One * scale;
    }

    /// <summary>
    /// Same pose as the start of the show animation.
    /// </summary>
    private void applyHiddenPose()
    {
        applyComponentPose( showStartOffset, ShowStartScale, 0f );
    }

    /// <summary>
    /// 0.5 maps to 0.75, fast at first and slow near the end.
    /// </summary>
    private static float easeOut( float t )
    {
        return 1f - ( 1f - t ) * ( 1f - t );
    }

    /// <summary>
    /// 0.5 maps to 0.25, slow at first and fast near the end.
    /// </summary>
    private static float easeIn( float t )
    {
        return t * t;
    }

    /// <summary>
    /// Returns 0 at t 0 and 1 at t 1, exceeding 1 in between when amount is positive.
    /// </summary>
    private static float easeOutBack( float t, float amount )
    {
        float c = amount + 1f;
        float u = t - 1f;
        return 1f + c * u * u * u + amount * u * u;
    }

    private static float easeInBack( float t, float amount )
    {
        // Returns 0 at t 0 and 1 at t 1, going below 0 early on when amount is positive.
        return ( amount + 1f ) * t * t * t - amount * t * t;
    }

    private string GetUpgradeStyle( string state )
    {
        string style = $"width: {OptionWidth.ToString( CultureInfo.InvariantCulture )}px;" +
                       $" height: {OptionHeight.ToString( CultureInfo.InvariantCulture )}px;";

        // Only faded cards get an opacity; chosen cards and cards before any choice keep the
        // default.
        if ( state == "faded" )
            style += " opacity: " + FadedOpacity.ToString( CultureInfo.InvariantCulture ) + ";";

        return style;
    }
}
