namespace Sandbox003.Example.Scenes;

public static partial class WorldScene
{
	/// <summary>The yard inside the rail loop, north of the station.</summary>
	public static readonly Vector3 YardPosition = new( 0f, 0f, 0f );

	/// <summary>
	/// Things to use with E in the yard: a shed door, a log to carry and throw, a bandage and rabbit meat to pick up,
	/// and a van to drive, with a passenger seat and a side door into its interior.
	/// </summary>
	private static void BuildInteractables()
	{
		var door = GameScenes.Object( "ShedDoor", position: YardPosition + new Vector3( -600f, 0f, 0f ) );
		door.Components.Create<InteractableDoor>();
		var panel = GameScenes.Object( "Panel", door, new Vector3( 0f, 40f, 50f ) );
		GameScenes.Collider( panel, new Vector3( 8f, 80f, 100f ) );
		GameScenes.Model( panel, new Color( 0.55f, 0.4f, 0.25f ) );

		var log = GameScenes.Object( "Log", position: YardPosition + new Vector3( -300f, 0f, 0f ) );
		log.Components.Create<CarryableProp>().ResourceKind = "log";
		log.Components.Create<Rigidbody>();
		GameScenes.Collider( log, new Vector3( 60f, 16f, 16f ), new Vector3( 0f, 0f, 8f ) );
		GameScenes.Model( log, new Color( 0.45f, 0.3f, 0.15f ) );

		Pickup( "bandage", 2, YardPosition + new Vector3( 0f, -300f, 0f ) );
		Pickup( "rabbit_meat", 1, YardPosition + new Vector3( -300f, -300f, 0f ) );

		BuildVan( YardPosition + new Vector3( 400f, 0f, 0f ) );
	}

	/// <summary>
	/// A van parked on the lot: a driver seat at the front, a passenger seat inside and a door on its right side
	/// (exit towards its right).
	/// </summary>
	private static void BuildVan( Vector3 position )
	{
		var van = Vehicle( "Van", position, new Color( 0.2f, 0.4f, 0.6f ) ).GameObject;

		GameScenes.Object( "DriverSeat", van, new Vector3( 75f, 0f, 30f ) ).Components.Create<VehicleDriverSeat>();
		GameScenes.Object( "Seat", van, new Vector3( 40f, 0f, 30f ) ).Components.Create<VehicleSeat>();
		GameScenes.Object( "Door", van, new Vector3( 0f, -60f, 0f ) ).Components.Create<VehicleInteriorDoor>().ExitDirection = Vector3.Right;
	}
}
