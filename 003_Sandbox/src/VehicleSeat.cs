using Sandbox;

/// <summary>
/// Generic passenger seat. Place on a child GameObject of the vehicle.
/// Implements IInteractable so the player can sit via the interaction system.
/// TryOccupy automatically:
/// - vacates any seat the passenger is already in (safe seat switching)
/// - snaps the passenger to the seat; position is updated each frame by PlayerController (no parenting).
/// Vacate restores movement and applies vehicle velocity.
/// </summary>
public class VehicleSeat : InteractableBase
{
	[Property]
	[DefaultValue( true )]
	public bool SnapPassengerToSeat { get; set; } = true;

	/// <summary>Host keeps <see cref="OccupiedBy"/>; all peers infer occupancy from each player's <see cref="PlayerController.SyncedSeat"/>.</summary>
	[Property]
	[DefaultValue( 240f )]
	public float HostMaxSitDistance { get; set; } = 240f;

	[Description( "True when a passenger is currently sitting in this seat." )]
	public bool IsOccupied => GetOccupant() != null;

	public GameObject OccupiedBy { get; private set; }

	public override string InteractLabel => IsOccupied ? "Siège occupé" : "S'asseoir";

	public override bool CanInteract( GameObject interactor ) => Enabled && !IsOccupied;

	public override void Interact( GameObject interactor )
	{
		if ( !Networking.IsActive || Networking.IsHost )
		{
			TryOccupy( interactor );
			return;
		}

		HostRequestSit();
	}

	/// <summary>Who sits here: host uses <see cref="OccupiedBy"/>; everyone checks replicated <see cref="PlayerController.SyncedSeat"/>.</summary>
	public GameObject GetOccupant()
	{
		if ( OccupiedBy != null )
			return OccupiedBy;

		GameObject fromSync = null;
		ScenePlayerRegistry.ForEachInScene( GameObject.Scene, pc =>
		{
			if ( fromSync != null )
				return;
			if ( pc.SyncedSeat == GameObject )
				fromSync = pc.GameObject;
		} );
		return fromSync;
	}

	[Rpc.Host( NetFlags.Reliable )]
	private void HostRequestSit()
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
		if ( !CanInteract( playerGo ) )
			return;

		if ( (playerGo.WorldPosition - WorldPosition).Length > HostMaxSitDistance )
			return;

		TryOccupy( playerGo );
	}

	/// <summary>
	/// Seat a passenger. If they are already in another seat, that seat is vacated first.
	/// No parenting: PlayerController updates position each frame from this seat.
	/// Returns false if this seat is already occupied by someone else.
	/// </summary>
	[Description( "Seat a passenger. If they are already in another seat, that seat is vacated first. No parenting: PlayerController updates position each frame from this seat. Returns false if this seat is already occupied by someone else." )]
	public virtual bool TryOccupy( GameObject passenger )
	{
		if ( Networking.IsActive && !Networking.IsHost )
			return false;

		if ( IsOccupied )
			return false;

		var pc = passenger.Components.Get<PlayerController>();
		pc?.CurrentSeat?.Vacate();

		OccupiedBy = passenger;
		if ( pc != null )
			pc.SyncedSeat = GameObject;

		if ( SnapPassengerToSeat )
		{
			passenger.WorldPosition = WorldPosition;
			passenger.WorldRotation = WorldRotation;
		}

		return true;
	}

	/// <summary>
	/// Release the passenger: restore movement, unparent, place at seat position.
	/// Keeps player velocity.
	/// </summary>
	[Description( "Release the passenger: restore movement, unparent, place at seat position. Keeps player velocity." )]
	public virtual void Vacate()
	{
		if ( Networking.IsActive && !Networking.IsHost )
			return;

		if ( OccupiedBy == null )
			return;

		var savedPos = OccupiedBy.WorldPosition;
		var savedRot = OccupiedBy.WorldRotation;

		OccupiedBy.Parent = null;
		OccupiedBy.WorldPosition = savedPos;
		OccupiedBy.WorldRotation = savedRot;

		var pc = OccupiedBy.Components.Get<PlayerController>();
		if ( pc != null )
			pc.SyncedSeat = null;

		OccupiedBy = null;
	}
}
