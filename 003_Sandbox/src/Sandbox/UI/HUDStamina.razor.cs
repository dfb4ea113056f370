/*
 * Shows the local player's stamina as a bar whose fill width is a percentage of the maximum. Each
 * update finds the local player and its PlayerController, sets visibility from the player's
 * presence, recomputes the percentage and requests a redraw; BuildHash combines the same two
 * fields the markup reads.
 */
using System;
using Sandbox;
using Sandbox.UI;

namespace Sandbox.UI;

public class HUDStamina : PanelComponent, IUpdateSubscriber
{
	private float _staminaPercent;
	private bool _visible;

	protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
	{
		__builder.OpenElement(0, "root");
		__builder.AddAttribute(1, "class", "hud-stamina");
		__builder.AddAttribute(2, "style", "display: " + (_visible ? "flex" : "none"));
		__builder.OpenElement(3, "div");
		__builder.AddAttribute(4, "class", "stamina-bg");
		__builder.OpenElement(5, "div");
		__builder.AddAttribute(6, "class", "stamina-fill");
		// Invariant culture keeps a dot as the decimal separator, e.g. "42.5%", so the CSS width
		// reads the same in every locale.
		__builder.AddAttribute(7, "style", "width: " + _staminaPercent.ToString(System.Globalization.CultureInfo.InvariantCulture) + "%");
		__builder.CloseElement();
		__builder.CloseElement();
		__builder.CloseElement();
	}

	protected override int BuildHash() => HashCode.Combine(_visible, _staminaPercent);

	protected override void OnUpdate()
	{
		var player = HUDHelper.GetLocalPlayer(Scene);
		var pc = player?.Components.Get<PlayerController>(FindMode.InSelf | FindMode.InChildren);
		_visible = player != null;
		_staminaPercent = 0f;
		if (pc != null)
		{
			var max = pc.StaminaMax;
			// A zero or negative maximum gives 0 instead of dividing by zero; e.g. 30 stamina of
			// 120 gives 25.
			_staminaPercent = max > 0 ? (pc.Stamina / max) * 100f : 0f;
			if (_staminaPercent > 100f) _staminaPercent = 100f;
		}
		StateHasChanged();
	}
}
