using Sandbox;

/// <summary>
/// Stub : quand <see cref="BaseVehicle.IsBotDriven"/> est vrai, pousse des entrées via <see cref="BaseVehicle.SetDriveInputs(float,float)"/> (même canal que <see cref="VehicleDriverSeat"/>). Étapes futures : convoi, patrouille, fuite — catégories à brancher ici ou sur un blackboard.
/// </summary>
public sealed class VehicleBotDriver : Component
{
	[Property]
	public BaseVehicle Vehicle { get; set; }

	[Property]
	public float Throttle { get; set; } = 0.28f;

	[Property]
	public float Steer { get; set; }

	protected override void OnStart()
	{
		if ( Vehicle == null || !Vehicle.IsValid )
			Vehicle = Components.Get<BaseVehicle>();
	}

	protected override void OnFixedUpdate()
	{
		if ( !Networking.IsHost )
			return;
		if ( Vehicle == null || !Vehicle.IsValid )
			return;
		if ( !Vehicle.IsBotDriven )
			return;

		Vehicle.SetDriveInputs( Throttle, Steer );
	}
}
