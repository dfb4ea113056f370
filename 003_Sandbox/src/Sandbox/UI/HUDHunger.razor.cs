/*
 * Draws a hunger bar in the same way as the health bar, but reads hunger and its maximum straight
 * from the player object. Each update sets visibility from whether a local player exists and
 * stores a percentage clamped to 0–100. The markup and the hash both depend on those two values.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Sandbox;
using Sandbox.UI;

namespace Sandbox.UI;

/// <summary>
/// Hunger bar HUD component
/// </summary>
public class HUDHunger : PanelComponent
{
	private float _hungerPercent;
	private bool _visible;

	protected override void BuildRenderTree( RenderTreeBuilder builder )
	{
		builder.OpenElement( 0, "root" );
		builder.AddAttribute( 1, "class", "hud-hunger" );
		builder.AddAttribute( 2, "style", "display: " + (_visible ? "flex" : "none") );
		builder.OpenElement( 3, "div" );
		builder.AddAttribute( 4, "class", "hunger-bg" );
		builder.OpenElement( 5, "div" );
		builder.AddAttribute( 6, "class", "hunger-fill" );
		// Invariant culture keeps a decimal point in the CSS width, whatever the local number
		// format.
		builder.AddAttribute( 7, "style", "width: " + _hungerPercent.ToString( System.Globalization.CultureInfo.InvariantCulture ) + "%" );
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
	}

	protected override int BuildHash()
	{
		return System.HashCode.Combine(_visible, _hungerPercent);
	}

	protected override void OnUpdate()
	{
		var player = HUDHelper.GetLocalPlayer(Scene);

		_visible = player != null;

		if ( player != null )
		{
			var hunger = player.Hunger;
			var hungerMax = player.HungerMax;
			// Example: hunger 25 of a maximum of 100 gives 25. A maximum of zero or less yields 0
			// instead of a division.
			_hungerPercent = hungerMax > 0 ? (hunger / hungerMax) * 100f : 0f;
			if ( _hungerPercent > 100f ) _hungerPercent = 100f;
			if ( _hungerPercent < 0f ) _hungerPercent = 0f;
		}
		else
		{
			_hungerPercent = 0f;
		}

		StateHasChanged();
	}
}
