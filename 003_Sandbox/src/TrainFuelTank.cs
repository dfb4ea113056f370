/*
 * Keeps the train's fuel level on the host or offline, draining it each physics tick in proportion
 * to the sibling speed control's current speed, and refilling it from a player's inventory slot. A
 * deposit started on a client is forwarded to the host by RPC, which finds the calling player,
 * while the host or an offline game uses the local player. Both paths end in
 * HostDepositFromPlayer, which checks distance, slot, resource id and tank room before moving
 * units into CurrentFuel, whose value clients receive through sync.
 */
using System;
using Sandbox;

/// <summary>
/// Carburant du convoi : stockage synchronisé (host), consommation selon la vitesse du levier.
/// Placé sur le même arbre que <see cref="TrainSpeedControl"/> (ex. sous la locomotive).
/// </summary>
[Title( "Train Fuel Tank" )]
[Description(
	"Carburant du convoi : stockage synchronisé (host), consommation selon la vitesse du levier. " +
	"Placé sur le même arbre que <span style=\"color: #4EC9B0;\">TrainSpeedControl</span> (ex. sous la locomotive)." )]
public sealed class TrainFuelTank : Component, Component.IFixedUpdateSubscriber
{
	/// <summary>Capacité max carburant.</summary>
	[Property, DefaultValue( 1000f )]
	public float MaxFuel { get; set; } = 1000f;

	/// <summary>Carburant aux démarrage (host).</summary>
	[Property, DefaultValue( 0f )]
	public float InitialFuel { get; set; }

	/// <summary>
	/// Consommation (unités carburant / s) lorsque le train roule à vitesse max du levier.
	/// </summary>
	[Property, DefaultValue( 10f )]
	public float FuelAtMaxSpeedPerSecond { get; set; } = 10f;

	/// <summary>
	/// Une unité de ressource <see cref="AcceptedResourceId"/> apporte ce carburant (ex. 1 bâton dans un stack).
	/// </summary>
	[Property, DefaultValue( 100f )]
	public float FuelPerResourceUnit { get; set; } = 100f;

	/// <summary>Ressource acceptée à la soute (identifiant inventaire).</summary>
	[Property, DefaultValue( "stick" )]
	public string AcceptedResourceId { get; set; } = "stick";

	/// <summary>Distance max (u) pour déposer du carburant depuis l'inventaire.</summary>
	[Property, DefaultValue( 420f ), Range( 40f, 800f )]
	public float DepositMaxDistance { get; set; } = 420f;

	/// <summary>Carburant restant (host autoritaire, sync clients).</summary>
	[Sync( SyncFlags.FromHost )]
	public float CurrentFuel { get; private set; }

	/// <summary>
	/// Found in OnStart and looked up again in OnFixedUpdate whenever the cached reference is null
	/// or no longer valid.
	/// </summary>
	private TrainSpeedControl _speedControl;

	protected override void OnStart()
	{
		base.OnStart();
		_speedControl = Components.Get<TrainSpeedControl>( FindMode.InSelf | FindMode.InDescendants );

		// Clients skip this and take the synced value; an InitialFuel of 1500 with MaxFuel 1000
		// starts at 1000.
		if ( GameNetworkAuthority.IsOfflineOrHost )
			CurrentFuel = Math.Clamp( InitialFuel, 0f, MaxFuel );
	}

	protected override void OnFixedUpdate()
	{
		if ( !GameNetworkAuthority.IsOfflineOrHost )
			return;

		// An empty tank does no further work, including the speed control lookup below.
		if ( CurrentFuel <= 0f )
			return;

		if ( _speedControl is not { IsValid: true } )
			_speedControl = Components.Get<TrainSpeedControl>( FindMode.InSelf | FindMode.InDescendants );

		if ( _speedControl is null )
			return;

		// A zero or near-zero max speed is replaced by 1 so the division below cannot blow up;
		// then the ratio is the raw speed.
		var maxV = _speedControl.MaxSpeed;
		if ( maxV <= 0.0001f )
			maxV = 1f;

		// Abs makes reverse travel burn fuel too: speed -5 with max 10 gives 0.5, and at 10 per
		// second with a 0.02 s tick the drain is 0.1.
		var normalized = Math.Abs( _speedControl.CurrentSpeed ) / maxV;
		var drain = normalized * FuelAtMaxSpeedPerSecond * Time.Delta;
		CurrentFuel = Math.Max( 0f, CurrentFuel - drain );
		if ( CurrentFuel <= 0f )
			CurrentFuel = 0f;
	}

	[Description( "Appel UI : dépose depuis le slot inventaire du joueur local (RPC client → host)." )]
	public void TryDepositFromLocalPlayerInventorySlot( int inventorySlotIndex )
	{
		if ( Networking.IsActive && !Networking.IsHost )
		{
			// The host resolves the player from Rpc.Caller, so a client cannot deposit for someone
			// else.
			RpcHostDepositFromPlayerSlot( inventorySlotIndex );
			return;
		}

		var pc = HUDHelper.GetLocalPlayer( GameObject?.Scene );
		if ( pc is null )
			return;

		HostDepositFromPlayer( pc, inventorySlotIndex );
	}

	[Rpc.Host( NetFlags.Reliable )]
	public void RpcHostDepositFromPlayerSlot( int inventorySlotIndex )
	{
		if ( !Networking.IsHost )
			return;

		var pc = ScenePlayerRegistry.FindByOwner( GameObject.Scene, Rpc.Caller );
		if ( pc is null )
			return;

		HostDepositFromPlayer( pc, inventorySlotIndex );
	}

	private void HostDepositFromPlayer( PlayerController pc, int inventorySlotIndex )
	{
		if ( !GameNetworkAuthority.IsOfflineOrHost )
			return;

		if ( pc is null )
			return;

		// Full 3D distance between the player and this component's object, not only the horizontal
		// plane.
		if ( (pc.WorldPosition - WorldPosition).Length > DepositMaxDistance )
			return;

		var inv = pc.Components.Get<PlayerInventory>( FindMode.InSelf | FindMode.InChildren );
		if ( inv is null )
			return;

		if ( inventorySlotIndex < 0 || inventorySlotIndex >= inv.InventorySlots.Count )
			return;

		var slot = inv.InventorySlots[inventorySlotIndex];
		if ( slot is null || !slot.IsResource )
			return;

		if ( !string.Equals( slot.ResourceId, AcceptedResourceId, StringComparison.OrdinalIgnoreCase ) )
			return;

		var count = slot.ResourceCount;
		if ( count <= 0 )
			return;

		var fuelFromStack = count * FuelPerResourceUnit;
		var room = MaxFuel - CurrentFuel;
		if ( room <= 0f )
			return;

		// The whole stack fits, so the slot is emptied in one step.
		if ( fuelFromStack <= room )
		{
			CurrentFuel += fuelFromStack;
			inv.InventorySlots[inventorySlotIndex] = null;
		}
		else
		{
			// Only whole units are taken: with 250 room and 100 per unit, 2 units go in from a
			// stack of 5, leaving 3 in the slot and 50 room unused; under 100 room nothing is
			// deposited.
			var maxUnitsTank = MathF.Floor( room / FuelPerResourceUnit );
			if ( maxUnitsTank < 1f )
				return;

			var unitsToRemove = Math.Min( count, (int)maxUnitsTank );
			CurrentFuel += unitsToRemove * FuelPerResourceUnit;
			var remainingInSlot = count - unitsToRemove;
			if ( remainingInSlot <= 0 )
			{
				inv.InventorySlots[inventorySlotIndex] = null;
			}
			else
			{
				slot.ResourceCount = remainingInSlot;
			}
		}

		CurrentFuel = Math.Min( CurrentFuel, MaxFuel );
	}
}
