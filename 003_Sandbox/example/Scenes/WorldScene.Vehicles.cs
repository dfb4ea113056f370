namespace Sandbox003.Example.Scenes;

public static partial class WorldScene
{
	/// <summary>The paved lot east of the yard: the van is parked on it and a bot-driven truck circles on it.</summary>
	public static readonly Vector3 LotPosition = new( 900f, 0f, 0f );

	/// <summary>The lot (a ground the wheels' rays can hit) and the truck that <see cref="VehicleBotDriver"/> drives in circles.</summary>
	private static void BuildVehicles()
	{
		var lot = GameScenes.Object( "Lot", position: LotPosition );
		GameScenes.Collider( lot, new Vector3( 1400f, 800f, 10f ), new Vector3( 0f, 0f, -5f ) );

		var truck = Vehicle( "BotTruck", LotPosition + new Vector3( 200f, 0f, 0f ), new Color( 0.6f, 0.5f, 0.2f ) );
		truck.IsBotDriven = true;
		truck.Components.Create<VehicleBotDriver>().Steer = 1f;
	}

	/// <summary>
	/// A vehicle body running along its +x axis: a Rigidbody of the mass BaseVehicle's forces are sized for, a box
	/// above its four wheels (front ones steer, all drive).
	/// </summary>
	private static BaseVehicle Vehicle( string name, Vector3 position, Color tint )
	{
		var go = GameScenes.Object( name, position: position );
		go.Tags.Add( "vehicle" );
		go.Components.Create<Rigidbody>().Mass = 2000f;
		var vehicle = go.Components.Create<BaseVehicle>();
		vehicle.ForwardAxis = VehicleForwardAxis.Forward;
		GameScenes.Collider( go, new Vector3( 200f, 100f, 80f ), new Vector3( 0f, 0f, 60f ) );
		GameScenes.Model( go, tint );

		foreach ( var x in new[] { 70f, -70f } )
			foreach ( var y in new[] { 45f, -45f } )
			{
				var wheel = GameScenes.Object( "Wheel", go, new Vector3( x, y, 24f ) ).Components.Create<VehicleWheel>();
				wheel.IsSteeringWheel = x > 0f;
				wheel.IsDriveWheel = true;
			}
		return vehicle;
	}
}
