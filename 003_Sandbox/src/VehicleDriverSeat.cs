using Sandbox;

/// <summary>
/// Driver seat: inherits VehicleSeat and forwards player WASD input to the vehicle
/// each frame while a human player is seated and IsBotDriven is false.
/// When IsBotDriven is true, a bot AI component writes inputs to the vehicle directly.
/// </summary>
public sealed class VehicleDriverSeat : VehicleSeat
{
	/// <summary>
	/// Reference to the vehicle this seat controls.
	/// In the prefab, link this to the BaseVehicle component on the root GO.
	/// </summary>
	[Property]
	[Description( "Reference to the vehicle this seat controls. In the prefab, link this to the BaseVehicle component on the root GO." )]
	public BaseVehicle Vehicle { get; set; }

	/// <summary>Log périodique des touches / stick et des valeurs envoyées au véhicule (client conducteur).</summary>
	[Property]
	[Description( "Log périodique des touches / stick et des valeurs envoyées au véhicule (client conducteur)." )]
	public bool LogDrivingInputs { get; set; }

	private float _lastThrottle;
	private float _lastSteer;
	private TimeSince _driveInputLogTimer;
	private const float DriveInputLogInterval = 0.25f;

	public override string InteractLabel => IsOccupied ? "Siège conducteur occupé" : "Conduire";

	protected override void OnStart()
	{
		base.OnStart();

		if ( Vehicle == null )
			Vehicle = Components.Get<BaseVehicle>( FindMode.EverythingInSelfAndAncestors );
	}

	public override bool TryOccupy( GameObject passenger )
	{
		if ( !base.TryOccupy( passenger ) )
			return false;

		string who = passenger.Network.Owner?.DisplayName ?? passenger.Name;
		Log.Info( $"[Vehicle] {who} conduit {Vehicle?.GameObject.Name ?? "un véhicule"} — ZQSD pour conduire, Saut pour sortir." );
		return true;
	}

	/// <summary>Client conducteur, chaque frame : envoie throttle / steer au véhicule quand ils changent.</summary>
	protected override void OnUpdate()
	{
		if ( Vehicle == null || Vehicle.IsBotDriven || !IsLocalHumanDrivingThisSeat() )
			return;

		var move = ReadVehicleMove();
		if ( LogDrivingInputs && _driveInputLogTimer > DriveInputLogInterval )
		{
			_driveInputLogTimer = 0;
			Log.Info( $"[Vehicle] entrées conducteur throttle={move.y:0.00} steer={move.x:0.00}" );
		}

		if ( move.y == _lastThrottle && move.x == _lastSteer )
			return;

		_lastThrottle = move.y;
		_lastSteer = move.x;
		Vehicle.SetDriveInputs( move.y, move.x );
	}

	[Description( "Release the driver seat and broadcast zero inputs so the vehicle coasts to a stop." )]
	public override void Vacate()
	{
		if ( Networking.IsActive && !Networking.IsHost )
			return;

		base.Vacate();

		// Send one last zero-input so the server stops driving.
		_lastThrottle = 0f;
		_lastSteer = 0f;
		Vehicle?.SetDriveInputs( 0f, 0f );
	}

	/// <summary>Avant/arrière = throttle (y), gauche/droite = steer (x). Clavier via Forward/Backward/Left/Right ; sinon stick <see cref="Sandbox.Input.AnalogMove"/>.</summary>
	private static Vector2 ReadVehicleMove()
	{
		float sx = 0f;
		if ( Input.Down( "Right", strict: true ) )
			sx += 1f;
		if ( Input.Down( "Left", strict: true ) )
			sx -= 1f;

		float sy = 0f;
		if ( Input.Down( "Forward", strict: true ) )
			sy += 1f;
		if ( Input.Down( "Backward", strict: true ) )
			sy -= 1f;

		if ( sx != 0f || sy != 0f )
			return new Vector2( sx, sy );

		Vector3 a = Input.AnalogMove;
		Vector2 v = new Vector2( -a.y, a.x );
		if ( v.LengthSquared <= 0.0001f )
			return Vector2.Zero;
		return v.LengthSquared > 1.01f ? v.Normal : v;
	}

	/// <summary><see cref="VehicleSeat.OccupiedBy"/> is host-only; local driver is detected via replicated <see cref="PlayerController.SyncedSeat"/>.</summary>
	private bool IsLocalHumanDrivingThisSeat()
	{
		if ( Connection.Local == null )
			return false;

		var lpc = ScenePlayerRegistry.FindByOwner( GameObject.Scene, Connection.Local );
		if ( lpc == null || lpc.IsProxy )
			return false;

		return lpc.SyncedSeat == GameObject;
	}
}
