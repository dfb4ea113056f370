/*
 * Draws a health bar for the local player. Each update looks up a health component on the player
 * or its parent, turns current over maximum health into a percentage clamped to 0–100, and records
 * whether a player exists. The markup and the hash are both built from those two fields.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Sandbox;
using Sandbox.UI;

namespace Sandbox.UI;

/// <summary>
/// Health bar HUD component
/// </summary>
public class HUDHealth : PanelComponent
{
	private float _healthPercent;
	private bool _visible;

	protected override void BuildRenderTree( RenderTreeBuilder builder )
	{
		builder.OpenElement( 0, "root" );
		builder.AddAttribute( 1, "class", "hud-health" );
		// The player is shown with flex layout, or hidden entirely with display none when no local
		// player is found.
		builder.AddAttribute( 2, "style", "display: " + (_visible ? "flex" : "none") );
		builder.OpenElement( 3, "div" );
		builder.AddAttribute( 4, "class", "health-bg" );
		builder.OpenElement( 5, "div" );
		builder.AddAttribute( 6, "class", "health-fill" );
		// Invariant culture keeps a decimal point in the CSS width, so 62.5 renders as "62.5%" and
		// not "62,5%".
		builder.AddAttribute( 7, "style", "width: " + _healthPercent.ToString( System.Globalization.CultureInfo.InvariantCulture ) + "%" );
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
	}

	protected override int BuildHash()
	{
		return System.HashCode.Combine(_visible, _healthPercent);
	}

	protected override void OnUpdate()
	{
		var player = HUDHelper.GetLocalPlayer(Scene);
		var health = player?.Components.Get<HealthComponent>(FindMode.InSelf | FindMode.InParent);

		_visible = player != null;

		if ( health != null )
		{
			var maxHealth = health.MaxHealth;
			// Example: 30 of 40 gives 75. A maximum of zero or less gives 0 rather than dividing
			// by it.
			_healthPercent = maxHealth > 0 ? (health.CurrentHealth / maxHealth) * 100f : 0f;
			if ( _healthPercent > 100f ) _healthPercent = 100f;
			if ( _healthPercent < 0f ) _healthPercent = 0f;
		}
		else
		{
			_healthPercent = 0f;
		}

		StateHasChanged();
	}
}
