/*
 * Shows the state of the MetalFurnaceBuildable on the parent GameObject as text in a dark panel
 * filling its area. Each frame it lists the staged items sorted by id, then adds either a finished
 * line or a minutes:seconds countdown. The panel is hidden whenever the parent has no valid
 * furnace.
 */
using System;
using System.Text;
using Sandbox;
using Sandbox.UI;
using System.Linq;

/// <summary>Texte au-dessus du four : staging, temps de fusion, résultat prêt.</summary>
public sealed class MetalFurnaceStatusWorldDisplay : PanelComponent
{
	Label _label;

	protected override void OnTreeFirstBuilt()
	{
		base.OnTreeFirstBuilt();
		Panel.AddClass( "metal-furnace-status-world" );
		Panel.Style.Width = Length.Fraction( 1f );
		Panel.Style.Height = Length.Fraction( 1f );
		Panel.Style.FlexDirection = FlexDirection.Column;
		Panel.Style.JustifyContent = Justify.Center;
		Panel.Style.AlignItems = Align.Center;
		Panel.Style.PointerEvents = PointerEvents.None;
		Panel.Style.BackgroundColor = new Color( 0.05f, 0.05f, 0.06f, 0.78f );

		_label = new Label { Parent = Panel };
		_label.Style.FontSize = Length.Pixels( 22f );
		_label.Style.FontWeight = 600;
		_label.Style.FontColor = Color.White;
		_label.Style.TextAlign = TextAlign.Center;
		_label.Style.WhiteSpace = WhiteSpace.Normal;
	}

	protected override void OnUpdate()
	{
		// Nothing is drawn until the tree has been built and the label exists.
		if ( Panel == null || _label == null )
			return;

		var ownerGo = GameObject.Parent;
		// The furnace is searched on the parent object only, not on this object or higher
		// ancestors.
		var furnace = ownerGo?.Components.Get<MetalFurnaceBuildable>( FindMode.InSelf );
		if ( furnace == null || !furnace.IsValid )
		{
			Panel.Style.Display = DisplayMode.None;
			return;
		}

		Panel.Style.Display = DisplayMode.Flex;

		var staging = furnace.GetStagingForUi();
		var sb = new StringBuilder();
		if ( staging.Count > 0 )
		{
			sb.AppendLine( "Dans le four :" );
			// Ordinal sorting by id keeps the line order stable from frame to frame, whatever
			// order the staging collection returns.
			foreach ( var kv in staging.OrderBy( x => x.Key, StringComparer.Ordinal ) )
			{
				var name = GameItemCatalog.GetDisplayName( kv.Key );
				sb.AppendLine( $"• {name} ×{kv.Value}" );
			}
		}
		else
		{
			sb.AppendLine( "(vide)" );
		}

		// Phase 2 adds the finished line; phase 1 with a positive end time adds the countdown; any
		// other value adds nothing.
		if ( furnace.SmeltPhaseSync == 2 )
		{
			sb.AppendLine( "\nFusion terminée" );
		}
		else if ( furnace.SmeltPhaseSync == 1 && furnace.SmeltingEndsAt > 0f )
		{
			var left = furnace.SmeltingEndsAt - Time.Now;
			if ( left < 0 )
				left = 0;
			// Casting truncates to whole seconds: 125.7 s left gives 2:05.
			var total = (int)left;
			var m = total / 60;
			var s = total % 60;
			sb.AppendLine( $"\nFusion : {m:0}:{s:00}" );
		}

		// TrimEnd drops the trailing newline left by the last AppendLine.
		_label.Text = sb.ToString().TrimEnd();
	}
}
