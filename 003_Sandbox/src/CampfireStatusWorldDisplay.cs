/*
 * Shows a world-space text panel above a campfire that lists what is staged in the fire, then
 * either the remaining cook time or a finished marker. The panel and its single label are built
 * once, when the tree is first built. Each update re-reads the CampfireBuildable on the parent
 * object and rewrites the label text. When no valid campfire is found there, the panel is hidden
 * rather than destroyed, so it shows again as soon as one is present.
 */
using System;
using System.Linq;
using System.Text;
using Sandbox;
using Sandbox.UI;

/// <summary>
/// Texte au-dessus du feu : ingrédients, temps restant, « Finit » (pair avec <see cref="WorldPanel"/> enfant).
/// </summary>
[Description( "Texte au-dessus du feu : ingrédients, temps restant, « Finit » (pair avec <span style=\"color: #4EC9B0;\">WorldPanel</span> enfant)." )]
public sealed class CampfireStatusWorldDisplay : PanelComponent
{
	private Label _label;

	protected override void OnTreeFirstBuilt()
	{
		base.OnTreeFirstBuilt();

		Panel.AddClass( "campfire-status-world" );

		Panel.Style.Width = Length.Fraction( 1 );
		Panel.Style.Height = Length.Fraction( 1 );
		Panel.Style.FlexDirection = FlexDirection.Column;
		Panel.Style.JustifyContent = Justify.Center;
		Panel.Style.AlignItems = Align.Center;
		Panel.Style.PointerEvents = PointerEvents.None;
		Panel.Style.BackgroundColor = new Color( 0.06f, 0.05f, 0.04f, 0.78f );

		_label = new Label { Parent = Panel };
		_label.Style.FontSize = Length.Pixels( 22 );
		_label.Style.FontWeight = 600;
		_label.Style.FontColor = Color.White;
		_label.Style.TextAlign = TextAlign.Center;
		_label.Style.WhiteSpace = WhiteSpace.Normal;
	}

	protected override void OnUpdate()
	{
		// Both are created in OnTreeFirstBuilt, so any update that runs before it does nothing.
		if ( Panel is null || _label is null )
			return;

		var cf = GameObject.Parent?.Components.Get<CampfireBuildable>( FindMode.InSelf );
		if ( cf is null || !cf.IsValid )
		{
			Panel.Style.Display = DisplayMode.None;
			return;
		}

		Panel.Style.Display = DisplayMode.Flex;

		var sb = new StringBuilder();
		var staging = cf.GetStagingForUi();
		if ( staging.Count > 0 )
		{
			sb.AppendLine( "Dans le feu :" );
			// Ordinal ordering by key keeps the list in the same order from frame to frame.
			foreach ( var kv in staging.OrderBy( x => x.Key, StringComparer.Ordinal ) )
			{
				var name = GameItemCatalog.GetDisplayName( kv.Key );
				sb.AppendLine( $"• {name} ×{kv.Value}" );
			}
		}
		else
			sb.AppendLine( "(vide)" );

		if ( cf.CookPhaseSync == (int)CampfireBuildable.CampfireCookPhase.SmokedDone )
			sb.AppendLine( "\nFinit" );
		else if ( cf.CookPhaseSync == (int)CampfireBuildable.CampfireCookPhase.Cooking && cf.CookingEndsAt > 0 )
		{
			// Example: 125.7 s left gives sec 125, m 2, s 5, shown as 2:05; an end time already
			// passed is clamped to 0:00.
			var left = cf.CookingEndsAt - Time.Now;
			if ( left < 0f ) left = 0f;
			var sec = (int)left;
			var m = sec / 60;
			var s = sec % 60;
			sb.AppendLine( $"\nCuisson : {m:0}:{s:00}" );
		}

		// TrimEnd drops the trailing newline left by the last AppendLine.
		_label.Text = sb.ToString().TrimEnd();
	}
}
