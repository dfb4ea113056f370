/*
 * Shows the first frame of a sprite as an image whose position and size are percentages of the
 * parent. The image is shifted by an anchor so that the chosen anchor point sits at Left/Top.
 * BuildRenderTree emits a wrapper div with an inline layout style and an inner "sprite-image" div.
 * After each tree build, and on each update until it succeeds, applySprite sets the texture as the
 * background of every such element. An optional debug label shows the object name and placement
 * text captured at start, and OnStart warns when ScreenPanel opacity is low or no sprite texture
 * is found.
 */
using Sandbox;
using Sandbox.UI;
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Sandbox.Main.Prefabs.UI.Menu.Visual;

public class MenuSprite : PanelComponent
{
	/// <summary>
	/// Required on the same object; OnStart reads its Opacity.
	/// </summary>
	[RequireComponent] public ScreenPanel ScreenPanel { get; set; }

	[Group( "PLACEMENT" ), Title( "Left %" ), Range( 0f, 100f ), Property] public float Left { get; set; } = 50f;
	[Group( "PLACEMENT" ), Title( "Top %" ), Range( 0f, 100f ), Property] public float Top { get; set; } = 50f;
	/// <summary>
	/// Unlike Left and Top, Width and Height have no Range limit.
	/// </summary>
	[Group( "PLACEMENT" ), Title( "Width %" ), Property] public float Width { get; set; } = 15f;
	[Group( "PLACEMENT" ), Title( "Height %" ), Property] public float Height { get; set; } = 9f;
	[Group( "PLACEMENT" ), Property] public MenuButtonAnchor Anchor { get; set; } = MenuButtonAnchor.Center;
	[Group( "APPEARANCE" ), Property] public bool IsVisible { get; set; } = true;
	[Group( "APPEARANCE" ), Property] public bool Pixelated { get; set; } = true;
	[Title( "Sprite" )][Group( "SPRITE" )][Property] public Sprite SourceSprite { get; set; }
	[Group( "DEBUG" ), Title( "Show Placement Outline" ), Property] public bool ShowDebugOutline { get; set; } = true;

	/// <summary>
	/// Computed once in OnStart, so later edits to placement do not show in the label until the
	/// component starts again.
	/// </summary>
	string debugPlacementInfo = string.Empty;
	/// <summary>
	/// True only once at least one "sprite-image" element has received a texture; OnUpdate retries
	/// while it is false.
	/// </summary>
	bool spriteApplied = false;

	protected override void BuildRenderTree( RenderTreeBuilder builder )
	{
		builder.OpenElement( 0, "root", null );

		if ( IsVisible )
		{
			builder.OpenElement( 1, "div", null );
			builder.AddAttribute( 2, "class", getVisualStateClass() );
			builder.AddAttribute( 3, "style", SpriteLayoutStyle );
			builder.AddMarkupContent( 4, "<div class=\"sprite-image\"></div>" );

			if ( ShowDebugOutline )
			{
				builder.OpenElement( 5, "div", null );
				builder.AddAttribute( 6, "class", "debug-label" );
				builder.AddContent( 7, GameObject.Name );
				builder.AddMarkupContent( 8, "\r\n\t\t\t\t\t" );
				builder.OpenElement( 9, "span", null );
				builder.AddAttribute( 10, "class", "debug-url" );
				builder.AddContent( 11, debugPlacementInfo );
				builder.CloseElement();
				builder.CloseElement();
			}

			builder.CloseElement();
		}

		builder.CloseElement();
	}

	protected override void OnStart()
	{
		base.OnStart();

		debugPlacementInfo = getPlacementInfo();

		// Any opacity below 0.99 triggers the warning.
		if ( ScreenPanel.Opacity < 0.99f )
		{
			Log.Warning( $"MenuSprite [{GameObject.Name}]: ScreenPanel Opacity is {ScreenPanel.Opacity} — sprite will look transparent. Set Opacity to 1." );
		}

		// Also fires when the sprite is set but has no first animation or frames, because
		// getSpriteTexture returns null in those cases as well.
		if ( getSpriteTexture( SourceSprite ) is null )
		{
			Log.Warning( $"MenuSprite [{GameObject.Name}]: Sprite is not assigned." );
		}
	}

	protected override void OnTreeBuilt()
	{
		base.OnTreeBuilt();
		// Runs after every build so the "sprite-image" element from that build gets the texture.
		applySprite();
	}

	protected override void OnUpdate()
	{
		base.OnUpdate();
		Mouse.Visibility = MouseVisibility.Visible;

		// Retries each frame while the last attempt failed, for example with no texture yet or no
		// panel; after a success only rebuilds apply the texture again.
		if ( !spriteApplied )
		{
			applySprite();
		}
	}

	protected override int BuildHash()
		=> System.HashCode.Combine( System.HashCode.Combine( Left, Top, Width, Height, Anchor, IsVisible ), Pixelated, ShowDebugOutline, getSpriteHash( SourceSprite ) );

	string getVisualStateClass()
	{
		var className = "menu-sprite";

		if ( ShowDebugOutline )
		{
			className += " debug";
		}

		return className;
	}

	void applySprite()
	{
		var texture = getSpriteTexture( SourceSprite );

		// Panel is null before the tree exists.
		if ( texture is null || Panel is null )
		{
			spriteApplied = false;
			return;
		}

		var applied = false;
		// Every matching descendant gets the texture, not just the first; applied becomes true if
		// any one matched.
		foreach ( var descendant in Panel.Descendants )
		{
			if ( descendant.HasClass( "sprite-image" ) )
			{
				descendant.Style.SetBackgroundImage( texture );
				applied = true;
			}
		}

		spriteApplied = applied;
	}

	string getPlacementInfo()
	{
		var culture = CultureInfo.InvariantCulture;
		return $"pos: {Left.ToString( culture )}%, {Top.ToString( culture )}% | size: {Width.ToString( culture )}% x {Height.ToString( culture )}% | anchor: {Anchor}";
	}

	/// <summary>
	/// The translate percentages refer to the element's own size, so BottomRight (-100%, -100%)
	/// puts its bottom-right corner at Left/Top. Any unlisted value falls back to the top-left
	/// corner.
	/// </summary>
	static string getAnchorTranslate( MenuButtonAnchor anchor ) => anchor switch
	{
		MenuButtonAnchor.TopLeft => "0, 0",
		MenuButtonAnchor.TopCenter => "-50%, 0",
		MenuButtonAnchor.TopRight => "-100%, 0",
		MenuButtonAnchor.CenterLeft => "0, -50%",
		MenuButtonAnchor.Center => "-50%, -50%",
		MenuButtonAnchor.CenterRight => "-100%, -50%",
		MenuButtonAnchor.BottomLeft => "0, -100%",
		MenuButtonAnchor.BottomCenter => "-50%, -100%",
		MenuButtonAnchor.BottomRight => "-100%, -100%",
		_ => "0, 0"
	};

	static Texture getSpriteTexture( Sprite sprite )
	{
		if ( sprite is null )
		{
			return null;
		}

		// Only frame 0 of animation 0 is used; a missing animation or an empty frame list yields
		// null.
		var frames = sprite.GetAnimation( 0 )?.Frames;
		if ( frames is null || frames.Count == 0 )
		{
			return null;
		}

		return frames[0].Texture;
	}

	static int getSpriteHash( Sprite sprite )
	{
		if ( sprite is null )
		{
			return 0;
		}

		// A sprite with no resource path hashes to 0, the same as a null sprite.
		return sprite.ResourcePath?.GetHashCode() ?? 0;
	}

	string SpriteLayoutStyle
	{
		get
		{
			var culture = CultureInfo.InvariantCulture;

			// With the defaults this yields "left: 50%; top: 50%; width: 15%; height: 9%;
			// transform: translate(-50%, -50%); image-rendering: pixelated;".
			return $"left: {Left.ToString( culture )}%;" +
				$" top: {Top.ToString( culture )}%;" +
				$" width: {Width.ToString( culture )}%;" +
				$" height: {Height.ToString( culture )}%;" +
				$" transform: translate({getAnchorTranslate( Anchor )});" +
				$" image-rendering: {(Pixelated ? "pixelated" : "auto")};";
		}
	}
}
