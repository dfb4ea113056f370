using System;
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

	public void StartCarry( CarryableProp prop ) => throw new NotImplementedException();

	public void StopCarry( bool throwIt = false ) => throw new NotImplementedException();

	public void RequestEnterInterior( GameObject vehicle, VehicleInteriorDoor door ) => throw new NotImplementedException();

	public void RequestExitInterior( GameObject vehicle, VehicleInteriorDoor door ) => throw new NotImplementedException();

	public void ApplyInteriorEnterAuthoritative( GameObject vehicle, VehicleInteriorDoor door ) => throw new NotImplementedException();

	public void ApplyInteriorExitAuthoritative( GameObject vehicle, VehicleInteriorDoor door ) => throw new NotImplementedException();

	/// <summary>Host, à la mort : libère le siège, sort de l’intérieur du véhicule.</summary>
	public void HostClearVehicleAndInteriorForDeath() => throw new NotImplementedException();

	public void UseHealItem( HealItemDefinition def ) => throw new NotImplementedException();

	/// <summary>Propriétaire : reçoit dans son inventaire le ramassage validé par le host (<see cref="GroundItemCodec"/>).</summary>
	public void RpcOwnerGrantInventoryPickup( byte kind, string weaponId, int magazineAmmo, int ammoTypeOrdinal, int ammoCount, string resourceId, int resourceCount )
		=> throw new NotImplementedException();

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
