/*
 * Shows the fuel level of the TrainFuelTank found among this object's ancestors as "current / max"
 * in a fixed 280 × 72 px panel, hiding it when no valid tank is found.
 */
using Sandbox;
using Sandbox.UI;

/// <summary>
/// Affiche le niveau de carburant sur un <code>WorldPanel</code> (ex. enfant <code>Hold_display</code> sous la loco).
/// </summary>
public sealed class TrainHoldFuelDisplay : PanelComponent
{
	Label _label;

	protected override void OnTreeFirstBuilt()
	{
		base.OnTreeFirstBuilt();
		Panel.AddClass( "train-hold-fuel-display" );
		Panel.Style.Width = Length.Pixels( 280f );
		Panel.Style.Height = Length.Pixels( 72f );
		Panel.Style.JustifyContent = Justify.Center;
		Panel.Style.AlignItems = Align.Center;
		Panel.Style.PointerEvents = PointerEvents.None;
		Panel.Style.BackgroundColor = new Color( 0.05f, 0.08f, 0.12f, 0.72f );

		_label = new Label { Parent = Panel };
		_label.Style.FontSize = Length.Pixels( 42f );
		_label.Style.FontWeight = 700;
		_label.Style.FontColor = new Color( 0.55f, 0.82f, 1f, 1f );
	}

	protected override void OnUpdate()
	{
		// The tank is looked up again every frame, so the panel follows whichever tank its
		// ancestors carry.
		var tank = GameObject.Components.Get<TrainFuelTank>( FindMode.InAncestors );
		if ( tank == null || !tank.IsValid )
		{
			Panel.Style.Display = DisplayMode.None;
			return;
		}

		Panel.Style.Display = DisplayMode.Flex;
		if ( _label != null )
			_label.Text = $"{tank.CurrentFuel:0} / {tank.MaxFuel:0}";
	}
}
