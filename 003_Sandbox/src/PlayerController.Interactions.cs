using System.Collections.Generic;
using Sandbox;

public sealed partial class PlayerController
{
	/// <summary>Objet encombrant porté devant le joueur (<see cref="CarryableProp"/>), ou null.</summary>
	public CarryableProp CarriedProp { get; private set; }

	/// <summary>Siège occupé (le host l’écrit, voir <see cref="VehicleSeat"/>) ; le joueur suit le siège à chaque frame.</summary>
	[Sync( SyncFlags.FromHost )] public GameObject SyncedSeat { get; set; }

	public VehicleSeat CurrentSeat => SyncedSeat?.Components.Get<VehicleSeat>();

	/// <summary>Véhicule dans lequel le joueur est entré par une <see cref="VehicleInteriorDoor"/>, ou null.</summary>
	[Sync] public GameObject SyncedInteriorVehicle { get; set; }

	/// <summary>Prend <paramref name="prop"/> devant soi (lâche d’abord l’objet déjà porté).</summary>
	public void StartCarry( CarryableProp prop )
	{
		if ( prop == null || prop == CarriedProp )
			return;

		StopCarry();
		CarriedProp = prop;
		prop.OnPickedUp( this );
	}

	/// <summary>Lâche l’objet porté ; <paramref name="throwIt"/> : le lance devant soi (ThrowForce, ThrowUpFraction).</summary>
	public void StopCarry( bool throwIt = false )
	{
		var prop = CarriedProp;
		if ( prop == null )
			return;

		CarriedProp = null;
		var velocity = throwIt ? (WorldRotation.Forward + Vector3.Up * prop.ThrowUpFraction).Normal * prop.ThrowForce : Vector3.Zero;
		prop.OnDropped( velocity );
	}

	/// <summary>
	/// Propriétaire, chaque frame : assis, le joueur suit son siège et Vault le fait quitter ; l’objet porté suit le
	/// joueur (CarryDistance devant, CarryHeight au-dessus) et Attack1 le lance.
	/// </summary>
	protected override void OnUpdate()
	{
		if ( IsProxy )
			return;

		if ( SyncedSeat != null )
		{
			WorldPosition = SyncedSeat.WorldPosition;
			WorldRotation = SyncedSeat.WorldRotation;
			if ( Input.Pressed( "Vault" ) && !HUDHelper.IsAnyModalUiOpen )
				RpcHostLeaveSeat();
		}

		var prop = CarriedProp;
		if ( prop == null )
			return;

		prop.CarryUpdate( WorldPosition + WorldRotation.Forward * prop.CarryDistance + Vector3.Up * prop.CarryHeight, WorldRotation );
		if ( prop.CanThrow && Input.Pressed( "Attack1" ) && !HUDHelper.IsAnyModalUiOpen )
			StopCarry( true );
	}

	/// <summary>Host : libère le siège de ce joueur (Vault en étant assis).</summary>
	[Rpc.Host( NetFlags.Reliable )]
	private void RpcHostLeaveSeat()
	{
		CurrentSeat?.Vacate();
	}

	/// <summary>Côté local : le host (ou hors ligne) applique lui-même ; un client passe par la RPC host de la porte.</summary>
	public void RequestEnterInterior( GameObject vehicle, VehicleInteriorDoor door )
	{
		if ( GameNetworkAuthority.IsOfflineOrHost )
			ApplyInteriorEnterAuthoritative( vehicle, door );
	}

	/// <summary>Côté local : le host (ou hors ligne) applique lui-même ; un client passe par la RPC host de la porte.</summary>
	public void RequestExitInterior( GameObject vehicle, VehicleInteriorDoor door )
	{
		if ( GameNetworkAuthority.IsOfflineOrHost )
			ApplyInteriorExitAuthoritative( vehicle, door );
	}

	/// <summary>Host : le joueur devient enfant du véhicule, EnterOffset à l’intérieur de la porte, tourné vers l’intérieur.</summary>
	public void ApplyInteriorEnterAuthoritative( GameObject vehicle, VehicleInteriorDoor door )
	{
		var outward = GetDoorExitDirection( door );
		GameObject.SetParent( vehicle, true );
		PlaceAt( door.WorldPosition - outward * door.EnterOffset, -outward );
		SyncedInteriorVehicle = vehicle;
	}

	/// <summary>Host : le joueur quitte le véhicule, ExitOffset dehors devant la porte, tourné vers l’extérieur.</summary>
	public void ApplyInteriorExitAuthoritative( GameObject vehicle, VehicleInteriorDoor door )
	{
		var outward = GetDoorExitDirection( door );
		GameObject.SetParent( null, true );
		PlaceAt( door.WorldPosition + outward * door.ExitOffset, outward );
		SyncedInteriorVehicle = null;
	}

	/// <summary>Sens de sortie de la porte dans le monde, à plat.</summary>
	private static Vector3 GetDoorExitDirection( VehicleInteriorDoor door ) => (door.GetDoorWorldRotation() * door.ExitDirection).WithZ( 0f ).Normal;

	private void PlaceAt( Vector3 position, Vector3 facing )
	{
		WorldPosition = position;
		if ( !facing.IsNearlyZero() )
			WorldRotation = Rotation.LookAt( facing, Vector3.Up );
		if ( _cc is not null )
			_cc.Velocity = Vector3.Zero;
	}

	/// <summary>Host, à la mort : libère le siège, sort de l’intérieur du véhicule.</summary>
	public void HostClearVehicleAndInteriorForDeath()
	{
		CurrentSeat?.Vacate();
		SyncedInteriorVehicle = null;
		GameObject.SetParent( null, true );
	}

	/// <summary>Host : soigne selon le type du consommable, d’un coup (Instant) ou dans la durée (OverTime).</summary>
	[Rpc.Host( NetFlags.Reliable )]
	public void UseHealItem( HealItemDefinition def )
	{
		var health = Components.Get<HealthComponent>();
		if ( health == null )
			return;

		if ( def.HealType == HealItemType.Instant )
			health.ApplyHealInstant( def.HealAmount );
		else
			health.ApplyHealOverTime( def.HealPerSecond, def.DurationSeconds );
	}

	/// <summary>Propriétaire : reçoit dans son inventaire le ramassage validé par le host (<see cref="GroundItemCodec"/>).</summary>
	[Rpc.Owner( NetFlags.Reliable )]
	public void RpcOwnerGrantInventoryPickup( byte kind, string weaponId, int magazineAmmo, int ammoTypeOrdinal, int ammoCount, string resourceId, int resourceCount )
	{
		var item = GroundItemCodec.FromParts( kind, weaponId, magazineAmmo, ammoTypeOrdinal, ammoCount, resourceId, resourceCount );
		Components.Get<PlayerInventory>()?.TryAddItem( item );
	}

	/// <summary>
	/// Après le pas physique de <paramref name="rail"/> : un joueur debout sur une caisse de ce convoi (ou sur la passerelle
	/// entre deux caisses) suit le déplacement de cette caisse pendant le tick (<see cref="TrainPlatform.PrevWorldTransform"/> → maintenant).
	/// </summary>
	public void ApplyTrainPlatformMotionIfOnConvoy( TrainAlongRail rail )
	{
		if ( IsProxy || rail == null || SyncedSeat != null )
			return;

		var platform = FindTrainPlatformUnderFeet();
		var cars = rail.CarsInOrder is { Count: > 0 } ? rail.CarsInOrder : new List<GameObject> { rail.GameObject };
		if ( platform == null || !cars.Contains( platform.GameObject ) )
			return;

		var prev = platform.PrevWorldTransform;
		var now = platform.WorldTransform;
		WorldPosition = now.PointToWorld( prev.PointToLocal( WorldPosition ) );
		WorldRotation = Rotation.FromYaw( now.Rotation.Angles().yaw - prev.Rotation.Angles().yaw ) * WorldRotation;
	}

	private TrainPlatform FindTrainPlatformUnderFeet()
	{
		var feet = WorldPosition;
		var hit = Scene.Trace.Ray( feet + Vector3.Up * 16f, feet + Vector3.Down * 24f ).IgnoreGameObjectHierarchy( GameObject ).Run();
		if ( !hit.Hit || hit.GameObject == null )
			return null;

		var gangway = hit.GameObject.Components.Get<TrainGangwayCars>();
		if ( gangway != null )
			return gangway.ResolvePlatformForFeet( feet );
		return hit.GameObject.Components.Get<TrainPlatform>( FindMode.EnabledInSelf | FindMode.InAncestors );
	}
}
