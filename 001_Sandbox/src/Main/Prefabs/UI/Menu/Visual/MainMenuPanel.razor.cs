/*
 * Renders the main menu as a root div containing an optional background and an optional title,
 * each switched on and styled by properties. The cursor is kept visible on every frame. BuildHash
 * covers all seven appearance properties, so changing any of them rebuilds the markup.
 */
using Sandbox;
using Sandbox.UI;
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Sandbox.Main.Prefabs.UI.Menu.Visual;

public class MainMenuPanel : PanelComponent
{
	[Group( "APPEARANCE" )] [Property] public bool ShowTitle { get; set; } = true;
	[Group( "APPEARANCE" )] [Property] public string TitleText { get; set; } = "I am peaceful!";
	[Group( "APPEARANCE" )] [Property] public float TitleLeft { get; set; } = 0f;
	[Group( "APPEARANCE" )] [Property] public float TitleTop { get; set; } = 120f;
	[Group( "APPEARANCE" )] [Property] public float TitleFontSize { get; set; } = 64f;
	[Group( "APPEARANCE" )] [Property] public bool ShowBackground { get; set; } = true;
	[Group( "APPEARANCE" )] [Property] public float BackgroundOpacity { get; set; } = 0.92f;

	protected override void BuildRenderTree( RenderTreeBuilder builder )
	{
		builder.OpenElement( 0, "root", null );
		builder.OpenElement( 1, "div", null );
		builder.AddAttribute( 2, "class", "menu" );

		if ( ShowBackground )
		{
			builder.OpenElement( 3, "div", null );
			builder.AddAttribute( 4, "class", "background" );
			// Invariant culture keeps the decimal point as '.', so 0.92 becomes "opacity: 0.92;"
			// even in locales that write "0,92".
			builder.AddAttribute( 5, "style", "opacity: " + BackgroundOpacity.ToString( CultureInfo.InvariantCulture ) + ";" );
			builder.CloseElement();
		}

		if ( ShowTitle )
		{
			builder.OpenElement( 6, "div", null );
			builder.AddAttribute( 7, "class", "title" );
			builder.AddAttribute( 8, "style", TitleStyle );
			builder.AddContent( 9, TitleText );
			builder.CloseElement();
		}

		builder.CloseElement();
		builder.CloseElement();
	}

	protected override void OnUpdate()
	{
		base.OnUpdate();
		// Set every frame, so the cursor stays visible while this component updates, whatever
		// other code sets.
		Mouse.Visibility = MouseVisibility.Visible;
	}

	protected override int BuildHash()
		=> System.HashCode.Combine( ShowTitle, TitleText, TitleLeft, TitleTop, TitleFontSize, ShowBackground, BackgroundOpacity );

	/// <summary>
	/// Invariant formatting again; the defaults give "left: 0px; top: 120px; font-size: 64px;".
	/// </summary>
	string TitleStyle => FormattableString.Invariant( $"left: {TitleLeft}px; top: {TitleTop}px; font-size: {TitleFontSize}px;" );
}
