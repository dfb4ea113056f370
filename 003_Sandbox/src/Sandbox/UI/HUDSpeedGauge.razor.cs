/*
 * Shows a speed gauge panel only while the local player's PlayerFocusController has a valid
 * TrainSpeedControl as its current focus. On each update, OnUpdate copies the lever position and
 * current speed into three private fields, or resets them when nothing qualifies, and then calls
 * StateHasChanged. BuildRenderTree builds the panel from those fields: a root hidden with display
 * none, a track whose fill height and knob offset use the same lever percentage, and a km/h
 * readout. BuildHash combines the same three fields.
 */
using System;

namespace Sandbox.UI
{
    [Sandbox.Internal.SourceLocation("UI/HUDSpeedGauge.razor", 5)]
    public class HUDSpeedGauge : Sandbox.PanelComponent, Sandbox.Internal.IUpdateSubscriber
    {
        /// <summary>
        /// Hides the panel through the root's inline display style rather than by leaving its
        /// elements out, so the same markup is built whether or not the gauge shows.
        /// </summary>
        [Sandbox.Internal.SourceLocation("UI/HUDSpeedGauge.razor", 22)]
        private bool _visible = false;
        [Sandbox.Internal.SourceLocation("UI/HUDSpeedGauge.razor", 23)]
        private float _leverPercent = 0;
        [Sandbox.Internal.SourceLocation("UI/HUDSpeedGauge.razor", 24)]
        private int _speedKmh = 0;

        [Sandbox.Internal.SourceLocation("UI/HUDSpeedGauge.razor", 12)]
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.AddLocation("UI/HUDSpeedGauge.razor", 7, 0);
            __builder.OpenElement(0, "root");
            Microsoft.AspNetCore.Components.RazorExtensions.AddAttribute(__builder, 1, "class", "hud-speed-gauge");
            Microsoft.AspNetCore.Components.RazorExtensions.AddAttribute(__builder, 2, "style", "display: " + ((_visible ? "flex" : "none")));
            __builder.AddLocation("UI/HUDSpeedGauge.razor", 9, 1);
            __builder.AddMarkupContent(3, "<div class=\"speed-gauge-label\">VITESSE</div>\r\n\r\n\t");
            __builder.AddLocation("UI/HUDSpeedGauge.razor", 11, 1);
            __builder.OpenElement(4, "div");
            Microsoft.AspNetCore.Components.RazorExtensions.AddAttribute(__builder, 5, "class", "speed-gauge-track");
            __builder.AddLocation("UI/HUDSpeedGauge.razor", 12, 2);
            __builder.OpenElement(6, "div");
            Microsoft.AspNetCore.Components.RazorExtensions.AddAttribute(__builder, 7, "class", "speed-gauge-fill");
            // Invariant culture keeps a dot as the decimal separator, so 37.5 becomes "height:
            // 37.5%" in any locale and the CSS stays valid.
            Microsoft.AspNetCore.Components.RazorExtensions.AddAttribute(__builder, 8, "style", "height: " + (_leverPercent.ToString(System.Globalization.CultureInfo.InvariantCulture)) + "%");
            __builder.CloseElement();
            __builder.AddLocation("UI/HUDSpeedGauge.razor", 12, 72);
            __builder.AddMarkupContent(9, "\r\n\t\t");
            __builder.AddLocation("UI/HUDSpeedGauge.razor", 13, 2);
            __builder.OpenElement(10, "div");
            Microsoft.AspNetCore.Components.RazorExtensions.AddAttribute(__builder, 11, "class", "speed-gauge-knob");
            // The knob's bottom offset uses the same percentage as the fill height, so the knob
            // sits at the top edge of the fill.
            Microsoft.AspNetCore.Components.RazorExtensions.AddAttribute(__builder, 12, "style", "bottom: " + (_leverPercent.ToString(System.Globalization.CultureInfo.InvariantCulture)) + "%");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddLocation("UI/HUDSpeedGauge.razor", 14, 7);
            __builder.AddMarkupContent(13, "\r\n\r\n\t");
            __builder.AddLocation("UI/HUDSpeedGauge.razor", 16, 1);
            __builder.OpenElement(14, "div");
            Microsoft.AspNetCore.Components.RazorExtensions.AddAttribute(__builder, 15, "class", "speed-gauge-value");
            __builder.AddContent(16, _speedKmh);
            __builder.AddContent(17, " km/h");
            __builder.CloseElement();
            __builder.CloseElement();
        }

        public HUDSpeedGauge()
        {
        }

        [Sandbox.Internal.SourceLocation("UI/HUDSpeedGauge.razor", 9)]
        protected override System.String GetRenderTreeChecksum() => "ec4f23d8e65cac1ee7ce3802e23fd7e0197c448e";

        [Sandbox.Internal.SourceLocation("UI/HUDSpeedGauge.razor", 26)]
        protected override void OnUpdate()
        {
            // If there is no local player, or no PlayerFocusController on it or its descendants,
            // pfc is null and the code takes the reset branch.
            var pfc = global::HUDHelper.GetLocalPlayer(base.Scene)?.Components.Get<PlayerFocusController>(Sandbox.FindMode.InSelf | Sandbox.FindMode.InDescendants);
            // A single pattern match checks both the type of the focused object and that it is
            // still valid.
            if (pfc?.CurrentFocus is TrainSpeedControl speedControl && speedControl.IsValid)
            {
                _visible = true;
                // For example, a LeverPosition of 0.25 gives 25 percent.
                _leverPercent = speedControl.LeverPosition * 100f;
                // The int cast truncates, so a CurrentSpeed of 1999 gives 71.964, which shows as
                // 71.
                _speedKmh = (int)(speedControl.CurrentSpeed * 0.036f);
            }
            else
            {
                // Resetting all three fields means old readings don't flash when the gauge appears
                // again.
                _visible = false;
                _leverPercent = 0;
                _speedKmh = 0;
            }
            base.StateHasChanged();
        }

        [Sandbox.Internal.SourceLocation("UI/HUDSpeedGauge.razor", 49)]
        protected override int BuildHash() => System.HashCode.Combine(_visible, _leverPercent, _speedKmh);
    }
}
