/*
 * Draws the cutscene's bottom navigation from CutsceneLogic state. It shows Previous on the left
 * when going back is allowed, and on the right either Next (before the last sprite) or Finish (on
 * it). Clicks are forwarded to CutsceneNavController. Three press flags add a "pressed" class and
 * a release-catcher element, so that a mouse release away from the button still clears the press.
 * BuildHash folds settings, press flags, sprite paths and cutscene state into one value, so any
 * change there causes a new render tree. After each build, applyButtonSprites copies sprite
 * textures onto the state child panels, and OnUpdate keeps retrying until that succeeds.
 */
using Sandbox.UI;

namespace Sandbox.Main.Prefabs.UI.Cutscene.Visual;

/// <summary>
/// Renders navigation buttons for the active cutscene panel.
///
/// Renders Previous (left, optional) plus either Next (right, when more sprites remain) or Finish (right, on last sprite).
/// Relies on CutsceneNavController for click routing and CutsceneLogic for the button layout source of truth.
///
/// Button anatomy:
///   button-root
///     > state.normal
///     > state.hover
///     > state.pressed
///
/// State sprites are pushed to the state panels from OnTreeBuilt/OnUpdate
/// (not BuildHash, which runs outside reliable field/file access).
/// </summary>
public class CutsceneNavVisual : PanelComponent
{
	// -------------------------------------------------
	[Property, Group( "LEFT ARROW" ), Title( "Normal" )]
	public Sprite LeftArrowSprite { get; set; }

	/// <summary>
	/// When left null, the hover state falls back to the normal sprite. When both hover and pressed
	/// are null, the button also gets the "auto-highlight" class.
	/// </summary>
	[Property, Group( "LEFT ARROW" ), Title( "Hover" )]
	public Sprite LeftArrowHoverSprite { get; set; }

	/// <summary>
	/// When left null, the pressed state falls back to the normal sprite. See usesAutoHighlight for
	/// the case where hover is null too.
	/// </summary>
	[Property, Group( "LEFT ARROW" ), Title( "Pressed" )]
	public Sprite LeftArrowPressedSprite { get; set; }

	/// <summary>
	/// Only the texture of the first frame of animation 0 is used. If none resolves, the Next
	/// button shows a text arrow instead of state panels.
	/// </summary>
	[Property, Group( "RIGHT ARROW" ), Title( "Normal" )]
	public Sprite RightArrowSprite { get; set; }

	[Property, Group( "RIGHT ARROW" ), Title( "Hover" )]
	public Sprite RightArrowHoverSprite { get; set; }

	[Property, Group( "RIGHT ARROW" ), Title( "Pressed" )]
	public Sprite RightArrowPressedSprite { get; set; }

	/// <summary>
	/// Without a resolvable texture, Finish renders as a text label (FinishLabel at FinishFontSize)
	/// rather than a square sprite button.
	/// </summary>
	[Property, Group( "FINISH" ), Title( "Sprite Normal" )]
	public Sprite FinishSprite { get; set; }

	[Property, Group( "FINISH" ), Title( "Sprite Hover" )]
	public Sprite FinishHoverSprite { get; set; }

	[Property, Group( "FINISH" ), Title( "Sprite Pressed" )]
	public Sprite FinishPressedSprite { get; set; }

	// -------------------------------------------------
	/// <summary>Receives the Previous/Next/Finish clicks.</summary>
	[RequireComponent]
	public CutsceneNavController CutsceneNavController { get; set; }

	/// <summary>Source-of-truth for cutscene state (drives which button is shown via CanGoPrevious/IsLastSprite).</summary>
	[RequireComponent]
	public CutsceneLogic CutsceneLogic { get; set; }

	/// <summary>Owning screen panel; its opacity is checked on start.</summary>
	[RequireComponent]
	public ScreenPanel ScreenPanel { get; set; }

	// -------------------------------------------------
	/// <summary>Base button size in HUD pixels.</summary>
	[Property, Group( "PLACEMENT" ), Range( 8f, 256f ), Title( "Button Size" ), DefaultValue( 72f )]
	public float ButtonSize { get; set; } = 72f;

	/// <summary>Gap in HUD pixels between the screen edges and the outer side of the Previous/Next buttons.</summary>
	[Property, Group( "PLACEMENT" ), Range( 0f, 128f ), Title( "Side Margin" ), DefaultValue( 24f )]
	public float SideMargin { get; set; } = 24f;

	/// <summary>Gap in HUD pixels between the screen bottom edge and the bottom of every button.</summary>
	[Property, Group( "PLACEMENT" ), Range( 0f, 128f ), Title( "Bottom Margin" ), DefaultValue( 24f )]
	public float BottomMargin { get; set; } = 24f;

	/// <summary>Font size in HUD pixels for the Finish button label fallback. Ignored when FinishSprite is set (sprite fills the button area instead).</summary>
	[Property, Group( "APPEARANCE" ), Range( 12f, 64f ), Title( "Finish Font Size" ), DefaultValue( 28f )]
	public float FinishFontSize { get; set; } = 28f;

	/// <summary>Uses point filtering on sprite backgrounds so pixel art matches the character sprites. Set false to allow soft bilinear upscaling of state sprites.</summary>
	[Property, Group( "APPEARANCE" ), DefaultValue( true )]
	public bool Pixelated { get; set; } = true;

	// -------------------------------------------------
	private bool isPreviousPressing;
	/// <summary>
	/// Press flags are set on mousedown and cleared on mouseup or click. They are part of
	/// BuildHash, so each toggle re-renders the button with or without the release catcher and
	/// "pressed" class.
	/// </summary>
	private bool isNextPressing;
	private bool isFinishPressing;
	/// <summary>
	/// Set by applyButtonSprites. While false, OnUpdate calls applyButtonSprites again every frame.
	/// </summary>
	private bool spritesApplied;
	// -------------------------------------------------
	// Panel build (inline markup)
	protected override string GetRenderTreeChecksum() => "00c44e7d485ff8b0a632a58eab296961e6b9daad";

	// -------------------------------------------------
	protected override void BuildRenderTree( Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder )
	{
		__builder.AddLocation( "Main/Prefabs/UI/Cutscene/Visual/CutsceneNavVisual.razor", 7, 0 );
		__builder.OpenElement( 0, "root" );
		// Previous appears only when CutsceneLogic reports CanGoPrevious. A missing CutsceneLogic
		// hides it.
		if ( this.showPreviousButton )
		{
			// While pressed, a release-catcher element is emitted before the button. A mouseup
			// that lands on it instead of the button still clears the press flag.
			if ( this.isPreviousPressing )
			{
				__builder.AddLocation( "Main/Prefabs/UI/Cutscene/Visual/CutsceneNavVisual.razor", 12, 3 );
				__builder.OpenElement( 1, "div" );

				__builder.AddAttribute( 2, "class", "release-catcher" );

				__builder.AddAttribute( 3, "onmouseup", this.onPreviousReleased );

				__builder.CloseElement();
			}

			// The class string includes "previous", which is how applyButtonSprites later finds
			// this element among the root's children.
			__builder.AddLocation( "Main/Prefabs/UI/Cutscene/Visual/CutsceneNavVisual.razor", 15, 2 );
			__builder.OpenElement( 4, "div" );

			__builder.AddAttribute( 5, "class", this.getPreviousButtonClass() );

			__builder.AddAttribute( 6, "style", this.getPreviousButtonStyle() );

			// Three handlers share one flag: mousedown raises it, mouseup lowers it, and click
			// lowers it and forwards to the controller.
			__builder.AddAttribute( 7, "onmousedown", this.onPreviousPressStart );

			__builder.AddAttribute( 8, "onmouseup", this.onPreviousReleased );

			__builder.AddAttribute( 9, "onclick", this.onPreviousClicked );
			// With a usable sprite, three empty state panels are emitted. Their backgrounds are
			// filled later by applyStateSprite, which matches on "state" plus the state name.
			if ( this.hasLeftArrowSprite )
			{
				__builder.AddLocation( "Main/Prefabs/UI/Cutscene/Visual/CutsceneNavVisual.razor", 21, 4 );
				__builder.AddMarkupContent( 10, "<div class=\"state normal\"></div>\r\n\t\t\t\t<div class=\"state hover\"></div>\r\n\t\t\t\t<div class=\"state pressed\"></div>" );
			}
			else
			{
				// Text fallback, used when LeftArrowSprite has no first-frame texture.
				__builder.AddLocation( "Main/Prefabs/UI/Cutscene/Visual/CutsceneNavVisual.razor", 27, 4 );
				__builder.AddMarkupContent( 11, "<span class=\"arrow-label\">←</span>" );
			}
			__builder.CloseElement();
		}
		// Next and Finish are exclusive because of the else-if. With CutsceneLogic present,
		// IsLastSprite false shows Next and true shows Finish. With it null, neither appears.
		if ( this.showNextButton )
		{
			if ( this.isNextPressing )
			{
				__builder.AddLocation( "Main/Prefabs/UI/Cutscene/Visual/CutsceneNavVisual.razor", 36, 3 );
				__builder.OpenElement( 12, "div" );

				__builder.AddAttribute( 13, "class", "release-catcher" );

				__builder.AddAttribute( 14, "onmouseup", this.onNextReleased );

				__builder.CloseElement();
			}

			__builder.AddLocation( "Main/Prefabs/UI/Cutscene/Visual/CutsceneNavVisual.razor", 39, 2 );
			__builder.OpenElement( 15, "div" );

			__builder.AddAttribute( 16, "class", this.getNextButtonClass() );

			__builder.AddAttribute( 17, "style", this.getNextButtonStyle() );

			__builder.AddAttribute( 18, "onmousedown", this.onNextPressStart );

			__builder.AddAttribute( 19, "onmouseup", this.onNextReleased );

			__builder.AddAttribute( 20, "onclick", this.onNextClicked );
			if ( this.hasRightArrowSprite )
			{
				__builder.AddLocation( "Main/Prefabs/UI/Cutscene/Visual/CutsceneNavVisual.razor", 45, 4 );
				__builder.AddMarkupContent( 21, "<div class=\"state normal\"></div>\r\n\t\t\t\t<div class=\"state hover\"></div>\r\n\t\t\t\t<div class=\"state pressed\"></div>" );
			}
			else
			{
				__builder.AddLocation( "Main/Prefabs/UI/Cutscene/Visual/CutsceneNavVisual.razor", 51, 4 );
				__builder.AddMarkupContent( 22, "<span class=\"arrow-label\">→</span>" );
			}
			__builder.CloseElement();
		}
		else if ( this.showFinishButton )
		{
			if ( this.isFinishPressing )
			{
				__builder.AddLocation( "Main/Prefabs/UI/Cutscene/Visual/CutsceneNavVisual.razor", 59, 3 );
				__builder.OpenElement( 23, "div" );

				__builder.AddAttribute( 24, "class", "release-catcher" );

				__builder.AddAttribute( 25, "onmouseup", this.onFinishReleased );

				__builder.CloseElement();
			}

			__builder.AddLocation( "Main/Prefabs/UI/Cutscene/Visual/CutsceneNavVisual.razor", 62, 2 );
			__builder.OpenElement( 26, "div" );

			__builder.AddAttribute( 27, "class", this.getFinishButtonClass() );

			__builder.AddAttribute( 28, "style", this.getFinishButtonStyle() );

			__builder.AddAttribute( 29, "onmousedown", this.onFinishPressStart );

			__builder.AddAttribute( 30, "onmouseup", this.onFinishReleased );

			__builder.AddAttribute( 31, "onclick", this.onFinishClicked );
			// Without a Finish sprite, the label text comes from CutsceneLogic.FinishText, or
			// "Continue" when that is null.
			if ( this.hasFinishSprite )
			{
				__builder.AddLocation( "Main/Prefabs/UI/Cutscene/Visual/CutsceneNavVisual.razor", 68, 4 );
				__builder.AddMarkupContent( 32, "<div class=\"state normal\"></div>\r\n\t\t\t\t<div class=\"state hover\"></div>\r\n\t\t\t\t<div class=\"state pressed\"></div>" );
			}
			else
			{
				__builder.AddLocation( "Main/Prefabs/UI/Cutscene/Visual/CutsceneNavVisual.razor", 74, 4 );
				__builder.OpenElement( 33, "span" );

				__builder.AddAttribute( 34, "class", "finish-label" );
				__builder.AddContent( 35, this.FinishLabel );
				__builder.CloseElement();
			}
			__builder.CloseElement();
		}
		__builder.CloseElement();
	}

	// -------------------------------------------------
	// Lifecycle: warns when the screen panel is not fully opaque.
	protected override void OnStart()
	{
		base.OnStart();

		// Checked once at start; later opacity changes are not warned about. The 0.99 threshold
		// allows a value just under 1 to pass.
		if ( this.ScreenPanel.Opacity < 0.99f )
			Log.Warning( $"CutsceneNavVisual [{this.GameObject.Name}]: ScreenPanel Opacity is {this.ScreenPanel.Opacity} — navigation will look transparent. Set Opacity to 1." );
	}

	// -------------------------------------------------
	protected override void OnTreeBuilt()
	{
		base.OnTreeBuilt();
		// Runs after every build so freshly built state panels receive their background textures.
		this.applyButtonSprites();
	}

	// -------------------------------------------------
	// Keeps the cursor available and retries applying sprites until the panel and resources are ready.
	protected override void OnUpdate()
	{
		base.OnUpdate();

		// Assigned every frame, so any visibility change made elsewhere lasts at most until this
		// component's next update.
		Mouse.Visibility = MouseVisibility.Auto;

		// Covers the cases where Panel was null or no sprite texture was ready during OnTreeBuilt.
		if ( !this.spritesApplied )
			this.applyButtonSprites();
	}

	// -------------------------------------------------
	// Only include fields and resolved sprite identity — never panel strings or BuildRenderTree.
	protected override int BuildHash()
	{
		// HashCode.Combine accepts at most eight values, hence the nesting. The inner call takes
		// eight settings and flags, the middle adds six arrow sprites, and the outer adds three
		// Finish sprites plus four cutscene values. CurrentIndex is included, so moving to another
		// sprite re-renders even when the visible buttons stay the same.
		return HashCode.Combine(
			HashCode.Combine(
				HashCode.Combine(
					this.ButtonSize,
					this.SideMargin,
					this.BottomMargin,
					this.FinishFontSize,
					this.Pixelated,
					this.isPreviousPressing,
					this.isNextPressing,
					this.isFinishPressing
				),
				getSpriteHash( this.LeftArrowSprite ),
				getSpriteHash( this.LeftArrowHoverSprite ),
				getSpriteHash( this.LeftArrowPressedSprite ),
				getSpriteHash( this.RightArrowSprite ),
				getSpriteHash( this.RightArrowHoverSprite ),
				getSpriteHash( this.RightArrowPressedSprite )
			),
			getSpriteHash( this.FinishSprite ),
			getSpriteHash( this.FinishHoverSprite ),
			getSpriteHash( this.FinishPressedSprite ),
			this.CutsceneLogic?.CurrentIndex ?? 0,
			this.CutsceneLogic?.CanGoPrevious ?? false,
			this.CutsceneLogic?.IsLastSprite ?? false,
			this.FinishLabel?.GetHashCode() ?? 0
		);
	}

	// -------------------------------------------------
	private void onPreviousPressStart() { this.isPreviousPressing = true; }
	private void onPreviousReleased() { this.isPreviousPressing = false; }
	/// <summary>
	/// Each click handler clears its flag before forwarding, so the pressed look ends even if no
	/// separate mouseup reached the button. The Next and Finish handlers below follow the same
	/// pattern.
	/// </summary>
	private void onPreviousClicked() { this.isPreviousPressing = false; this.CutsceneNavController.onPreviousClicked(); }
	private void onNextPressStart() { this.isNextPressing = true; }
	private void onNextReleased() { this.isNextPressing = false; }
	private void onNextClicked() { this.isNextPressing = false; this.CutsceneNavController.onNextClicked(); }
	private void onFinishPressStart() { this.isFinishPressing = true; }
	private void onFinishReleased() { this.isFinishPressing = false; }
	private void onFinishClicked() { this.isFinishPressing = false; this.CutsceneNavController.onFinishClicked(); }
	// -------------------------------------------------
	private string getPreviousButtonClass()
	{
		// Auto-highlight depends only on the hover and pressed sprites. A text-fallback button
		// also gets "auto-highlight" when both are null.
		return getSpriteButtonClass( "previous", this.isPreviousPressing, this.hasLeftArrowSprite, usesAutoHighlight( LeftArrowHoverSprite, LeftArrowPressedSprite ) );
	}

	// -------------------------------------------------
	private string getNextButtonClass()
	{
		return getSpriteButtonClass( "next", this.isNextPressing, this.hasRightArrowSprite, usesAutoHighlight( RightArrowHoverSprite, RightArrowPressedSprite ) );
	}

	// -------------------------------------------------
	private string getFinishButtonClass()
	{
		return getSpriteButtonClass( "finish", this.isFinishPressing, this.hasFinishSprite, usesAutoHighlight( FinishHoverSprite, FinishPressedSprite ) );
	}

	// -------------------------------------------------
	private static string getSpriteButtonClass( string name, bool isPressing, bool usesSprite, bool autoHighlight )
	{
		// Example: name "next", a sprite set, no hover or pressed sprites, currently pressing
		// gives "sprite-button next auto-highlight pressed". The same button without a sprite and
		// not pressing gives "text-button next auto-highlight".
		string cls = usesSprite ? "sprite-button" : "text-button";
		cls += " " + name;
		if ( autoHighlight )
			cls += " auto-highlight";
		if ( isPressing )
			cls += " pressed";

		return cls;
	}

	// No hover/pressed sprites set: let the stylesheet highlight the normal sprite instead.
	private static bool usesAutoHighlight( Sprite hoverSprite, Sprite pressedSprite ) => hoverSprite is null && pressedSprite is null;

	// -------------------------------------------------
	private string getPreviousButtonStyle()
	{
		// Previous is anchored to the left edge and Next to the right, both with the same
		// SideMargin.
		return getArrowButtonStyle( this.SideMargin, true );
	}

	// -------------------------------------------------
	private string getNextButtonStyle()
	{
		return getArrowButtonStyle( this.SideMargin, false );
	}

	// -------------------------------------------------
	private string getFinishButtonStyle()
	{
		// InvariantCulture keeps a dot as the decimal separator in every locale, so 72.5 becomes
		// "72.5px" rather than "72,5px".
		System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.InvariantCulture;
		if ( this.hasFinishSprite )
		{
			// The sprite Finish gets a fixed ButtonSize square and the Pixelated rendering mode.
			return $"right: {this.SideMargin.ToString( ci )}px; bottom: {this.BottomMargin.ToString( ci )}px; width: {this.ButtonSize.ToString( ci )}px; height: {this.ButtonSize.ToString( ci )}px; image-rendering: {( this.Pixelated ? "pixelated" : "auto" )};";
		}
		else
		{
			// The text Finish sets no width or height, only position and font size.
			return $"right: {this.SideMargin.ToString( ci )}px; bottom: {this.BottomMargin.ToString( ci )}px; font-size: {this.FinishFontSize.ToString( ci )}px;";
		}
	}

	// -------------------------------------------------
	private string getArrowButtonStyle( float sideMargin, bool isLeft )
	{
		System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.InvariantCulture;
		// Example: SideMargin 24, BottomMargin 24, ButtonSize 72, Pixelated true, left gives
		// "left: 24px; bottom: 24px; width: 72px; height: 72px; image-rendering: pixelated;".
		string rendering = this.Pixelated ? "pixelated" : "auto";
		string side = isLeft
			? ( "left: " + sideMargin.ToString( ci ) + "px;" )
			: ( "right: " + sideMargin.ToString( ci ) + "px;" );
		return side
			+ " bottom: " + this.BottomMargin.ToString( ci ) + "px;"
			+ " width: " + this.ButtonSize.ToString( ci ) + "px;"
			+ " height: " + this.ButtonSize.ToString( ci ) + "px;"
			+ " image-rendering: " + rendering + ";";
	}

	// Runtime-only: updates StyleBackground after the panel tree exists. Never call from BuildHash.
	private void applyButtonSprites()
	{
		// No panel yet. The flag stays false, so OnUpdate retries next frame.
		if ( this.Panel is null ) { this.spritesApplied = false; return; }
		bool any = false;
		// Only direct children of the root are inspected, matched by the name class from
		// getSpriteButtonClass. Release-catcher elements carry none of these classes. Arrows are
		// always tried, and applyButtonStates returns false when their normal sprite has no
		// texture.
		foreach ( var child in this.Panel.Children )
		{
			if ( child.HasClass( "previous" ) )
				any |= applyButtonStates( child, this.LeftArrowSprite, resolveStateSprite( this.LeftArrowHoverSprite, this.LeftArrowSprite ), resolveStateSprite( this.LeftArrowPressedSprite, this.LeftArrowSprite ) );
			else if ( child.HasClass( "next" ) )
				any |= applyButtonStates( child, this.RightArrowSprite, resolveStateSprite( this.RightArrowHoverSprite, this.RightArrowSprite ), resolveStateSprite( this.RightArrowPressedSprite, this.RightArrowSprite ) );
			else if ( child.HasClass( "finish" ) && this.hasFinishSprite )
				any |= applyButtonStates( child, this.FinishSprite, resolveStateSprite( this.FinishHoverSprite, this.FinishSprite ), resolveStateSprite( this.FinishPressedSprite, this.FinishSprite ) );
		}
		// Marked done if at least one button received sprites, or if no button has a sprite at
		// all. Example: arrow sprites set, the first slide is also the last, and Finish has no
		// sprite. No child matches with a texture, and hasLeftArrowSprite is true, so the flag
		// stays false and OnUpdate retries each frame.
		this.spritesApplied = any || ( !this.hasLeftArrowSprite && !this.hasRightArrowSprite && !this.hasFinishSprite );
	}

	// -------------------------------------------------
	private static bool applyButtonStates( Sandbox.UI.Panel buttonPanel, Sprite normal, Sprite hover, Sprite pressed )
	{
		// Without a normal texture the button was rendered as text and has no state panels, so
		// nothing is applied.
		if ( getSpriteTexture( normal ) is null )
			return false;

		applyStateSprite( buttonPanel, "normal", normal );
		// Callers already resolve fallbacks, so the ?? here only matters for null arguments. A
		// hover sprite with no frames leaves that state panel's background unchanged, because
		// applyStateSprite returns early.
		applyStateSprite( buttonPanel, "hover", hover ?? normal );
		applyStateSprite( buttonPanel, "pressed", pressed ?? normal );
		return true;
	}

	// -------------------------------------------------
	private static void applyStateSprite( Sandbox.UI.Panel buttonPanel, string stateName, Sprite sprite )
	{
		Texture texture = getSpriteTexture( sprite );
		if ( texture is null ) return;

		// A child must carry both "state" and the given state name, so for example "state hover"
		// is matched for stateName "hover".
		foreach ( var child in buttonPanel.Children )
			if ( child.HasClass( "state" ) && child.HasClass( stateName ) )
				child.Style.SetBackgroundImage( texture );
	}

	// -------------------------------------------------
	private static Sprite resolveStateSprite( Sprite stateSprite, Sprite fallbackSprite )
	{
		return stateSprite ?? fallbackSprite;
	}

	// -------------------------------------------------
	private static Texture getSpriteTexture( Sprite sprite )
	{
		if ( sprite is null ) return null;
		// Only animation 0, frame 0 is read, so animated sprites display as a still image. A
		// missing animation or an empty frame list yields null.
		var frames = sprite.GetAnimation( 0 )?.Frames;
		if ( frames is null || frames.Count == 0 ) return null;
		return frames[0].Texture;
	}

	// -------------------------------------------------
	private static int getSpriteHash( Sprite sprite )
	{
		if ( sprite is null ) return 0;
		// Sprites are identified by resource path, so two instances with the same path hash
		// equally. A null path hashes as 0, the same as an unset sprite.
		return sprite.ResourcePath?.GetHashCode() ?? 0;
	}

	// -------------------------------------------------
	private bool showPreviousButton => this.CutsceneLogic?.CanGoPrevious ?? false;
	/// <summary>
	/// Together with showFinishButton this is complementary while CutsceneLogic exists; with it
	/// null, both are false.
	/// </summary>
	private bool showNextButton => this.CutsceneLogic is not null && !this.CutsceneLogic.IsLastSprite;
	private bool showFinishButton => this.CutsceneLogic?.IsLastSprite ?? false;
	private string FinishLabel => this.CutsceneLogic?.FinishText ?? "Continue";
	/// <summary>
	/// True only when the first frame's texture resolves, not merely when the property is assigned.
	/// </summary>
	private bool hasLeftArrowSprite => getSpriteTexture( LeftArrowSprite ) is not null;
	private bool hasRightArrowSprite => getSpriteTexture( RightArrowSprite ) is not null;
	private bool hasFinishSprite => getSpriteTexture( FinishSprite ) is not null;
}
