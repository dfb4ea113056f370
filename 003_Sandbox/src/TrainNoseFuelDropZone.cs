using Sandbox;

/// <summary>
/// Marque la zone 3D (ex. <c>Hold_area</c>) où l'on peut lâcher un item inventaire vers <see cref="TrainFuelTank"/>.
/// Le HUD inventaire raycaste la scène au relâchement du drag.
/// </summary>
[Title( "Train Nose Fuel Drop Zone" )]
[Description(
	"Marque la zone 3D (ex. <code style=\"color: #DCDCDC; background-color: #111111; padding: 4px;\">Hold_area</code>) " +
	"où l'on peut lâcher un item inventaire vers <span style=\"color: #4EC9B0;\">TrainFuelTank</span>. " +
	"Le HUD inventaire raycaste la scène au relâchement du drag." )]
public sealed class TrainNoseFuelDropZone : Component
{
	[Property, Description( "Si null, remonte les parents pour trouver un <span style=\"color: #4EC9B0;\">TrainFuelTank</span>." )]
	public TrainFuelTank FuelTank { get; set; }

	public TrainFuelTank ResolveFuelTank()
	{
		if ( FuelTank is { IsValid: true } )
			return FuelTank;

		for ( var go = GameObject; go is not null; go = go.Parent )
		{
			var tank = go.Components.Get<TrainFuelTank>();
			if ( tank is not null )
				return tank;
		}

		return null;
	}

	public static TrainNoseFuelDropZone FindOnHierarchy( GameObject hit )
	{
		for ( var go = hit; go is not null; go = go.Parent )
		{
			var zone = go.Components.Get<TrainNoseFuelDropZone>();
			if ( zone is not null )
				return zone;
		}

		return null;
	}
}
