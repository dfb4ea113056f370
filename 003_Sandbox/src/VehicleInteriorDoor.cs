/*
 * Moves a player into or out of a vehicle interior through this door. Interact picks the direction
 * from IsPlayerInside and calls the player's enter or exit request locally. On a networked
 * non-host client it also sends a reliable RPC, and the host re-checks the caller before applying
 * the authoritative change. Vehicle is found once in OnStart and must be set before any check
 * passes. The vehicle's passenger event fires on the peer that interacted.
 */
using Sandbox;

/// <summary>
/// Door for vehicle interior. Player interacts (E) to enter or exit.
/// Place on a child GameObject at the door. Parenting/unparenting is handled by PlayerController.
/// </summary>
public sealed class VehicleInteriorDoor : InteractableBase
{
	/// <summary>The vehicle that owns this door, found at startup.</summary>
	[Description( "The vehicle that owns this door, found at startup." )]
	public BaseVehicle Vehicle { get; private set; }

	/// <summary>Distance to push the player outside when exiting.</summary>
	[Property]
	[Description( "Distance to push the player outside when exiting." )]
	[DefaultValue( 80f )]
	public float ExitOffset { get; set; } = 80f;

	/// <summary>Distance to push the player inside when entering.</summary>
	[Property]
	[Description( "Distance to push the player inside when entering." )]
	[DefaultValue( 50f )]
	public float EnterOffset { get; set; } = 50f;

	/// <summary>Direction of exit in local space (e.g. Forward = out of the bus).</summary>
	[Property]
	[Description( "Direction of exit in local space (e.g. Forward = out of the bus)." )]
	public Vector3 ExitDirection { get; set; } = Vector3.Forward;

	/// <summary>Host validates door use (anti-cheat / desync).</summary>
	[Property]
	[Description( "Host validates door use (anti-cheat / desync)." )]
	[DefaultValue( 280f )]
	public float HostMaxDoorUseDistance { get; set; } = 280f;

	protected override void OnStart()
	{
		// If no BaseVehicle exists on this object or its ancestors, Vehicle stays null, so
		// CanInteract returns false and Interact and both host RPCs return early.
		Vehicle = Components.Get<BaseVehicle>( FindMode.EverythingInSelfAndAncestors );
	}

	public override string InteractLabel
	{
		get
		{
			var player = GetLocalPlayer();
			// With no local connection or registered local player, the label falls back to
			// entering.
			if ( player == null ) return "Entrer";
			return IsPlayerInside( player ) ? "Sortir" : "Entrer";
		}
	}

	private GameObject GetLocalPlayer()
	{
		if ( Connection.Local == null )
			return null;
		var pc = ScenePlayerRegistry.FindByOwner( Scene, Connection.Local );
		return pc?.GameObject;
	}

	public override bool CanInteract( GameObject interactor )
	{
		if ( Vehicle == null || !Vehicle.GameObject.IsValid )
			return false;
		var player = interactor.Components.Get<PlayerController>();
		if ( player == null || player.CurrentSeat != null )
			return false;
		// A reference position under 1 unit from world origin (squared length below 1) counts as a
		// vehicle not yet spawned or synced. For example, a proxy still reporting (0,0,0) refuses
		// interaction.
		if ( GetVehicleReferencePosition().LengthSquared < 1f )
			return false;
		return true;
	}

	[Description( "World-space reference for “is vehicle spawned / synced” checks." )]
	private Vector3 GetVehicleReferencePosition()
	{
		if ( Vehicle == null )
			return Vector3.Zero;
		// On a non-host client a proxy vehicle is read from its replicated NetworkPosition instead
		// of its local transform.
		if ( Networking.IsActive && !Networking.IsHost && Vehicle.GameObject.IsProxy )
			return Vehicle.NetworkPosition;
		return Vehicle.GameObject.WorldPosition;
	}

	public override void Interact( GameObject interactor )
	{
		if ( Vehicle == null ) return;
		var player = interactor.Components.Get<PlayerController>();
		if ( player == null ) return;
		var vehicleGo = Vehicle.GameObject;
		// Inside state is sampled once, so the request and the passenger event follow the same
		// branch.
		bool wasInside = IsPlayerInside( interactor );
		var pPlayer = interactor.WorldPosition;
		var pVeh = vehicleGo.WorldPosition;
		var pDoor = WorldPosition;
		if ( wasInside )
		{
			Log.Info( $"[Porte] SORTIR — joueur={pPlayer} véhicule={pVeh} porte={pDoor} isHost={Networking.IsHost}" );
			if ( !Networking.IsHost )
				player.HostLogFromClient( $"Interact SORTIR joueur={pPlayer} véhicule={pVeh} porte={pDoor}" );
			// The local request runs first so the interacting peer reacts at once. Offline or on
			// the host, this call is the only one made.
			player.RequestExitInterior( vehicleGo, this );
			if ( Networking.IsActive && !Networking.IsHost )
				HostRequestInteriorExit();
			Vehicle.OnPassengerExited?.Invoke( interactor );
		}
		else
		{
			Log.Info( $"[Porte] ENTRER — joueur={pPlayer} véhicule={pVeh} porte={pDoor} isHost={Networking.IsHost}" );
			if ( !Networking.IsHost )
				player.HostLogFromClient( $"Interact ENTRER joueur={pPlayer} véhicule={pVeh} porte={pDoor}" );
			player.RequestEnterInterior( vehicleGo, this );
			if ( Networking.IsActive && !Networking.IsHost )
				HostRequestInteriorEnter();
			Vehicle.OnPassengerEntered?.Invoke( interactor );
		}
	}

	[Rpc.Host( NetFlags.Reliable )]
	private void HostRequestInteriorEnter()
	{
		if ( !Networking.IsHost )
			return;

		var conn = Rpc.Caller;
		if ( conn == null )
			return;

		var pc = ScenePlayerRegistry.FindByOwner( GameObject.Scene, conn );
		if ( pc == null )
			return;

		var playerGo = pc.GameObject;
		// The host resolves the player from Rpc.Caller rather than trusting a client-sent object.
		// The inside check then rejects a repeated enter.
		if ( !CanInteract( playerGo ) )
			return;
		if ( IsPlayerInside( playerGo ) )
			return;

		// With the default 280, a player 300 units from the door is refused.
		if ( (playerGo.WorldPosition - WorldPosition).Length > HostMaxDoorUseDistance )
			return;

		pc.ApplyInteriorEnterAuthoritative( Vehicle.GameObject, this );
	}

	[Rpc.Host( NetFlags.Reliable )]
	private void HostRequestInteriorExit()
	{
		if ( !Networking.IsHost )
			return;

		var conn = Rpc.Caller;
		if ( conn == null )
			return;

		var pc = ScenePlayerRegistry.FindByOwner( GameObject.Scene, conn );
		if ( pc == null )
			return;

		var playerGo = pc.GameObject;
		// Exit only needs the player to be inside and within range; unlike enter, it does not go
		// through CanInteract.
		if ( !IsPlayerInside( playerGo ) )
			return;

		if ( (playerGo.WorldPosition - WorldPosition).Length > HostMaxDoorUseDistance )
			return;

		pc.ApplyInteriorExitAuthoritative( Vehicle.GameObject, this );
	}

	private bool IsPlayerInside( GameObject interactor )
	{
		if ( Vehicle == null )
			return false;
		// A player counts as inside either when parented somewhere under this vehicle or when
		// their replicated SyncedInteriorVehicle is the vehicle's object.
		if ( interactor.Components.Get<BaseVehicle>( FindMode.EverythingInSelfAndAncestors ) == Vehicle )
			return true;
		var pc = interactor.Components.Get<PlayerController>();
		return pc != null && pc.SyncedInteriorVehicle == Vehicle.GameObject;
	}

	/// <summary>World rotation at door (for enter/exit orientation).</summary>
	[Description( "World rotation at door (for enter/exit orientation)." )]
	public Rotation GetDoorWorldRotation()
	{
		return WorldRotation;
	}
}
