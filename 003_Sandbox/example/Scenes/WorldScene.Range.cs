namespace Sandbox003.Example.Scenes;

public static partial class WorldScene
{
	/// <summary>
	/// The station's water tower, between the camera and the player's start on the wagon (the camera hides it), and a
	/// practice dummy on the platform.
	/// </summary>
	private static void BuildWaterTowerAndDummy()
	{
		var tower = GameScenes.Object( "WaterTower", position: StationPosition + new Vector3( -600f, -200f, 0f ) );
		GameScenes.Collider( tower, new Vector3( 80f, 80f, 500f ), new Vector3( 0f, 0f, 250f ) );
		GameScenes.Model( tower, new Color( 0.4f, 0.4f, 0.45f ) );

		var dummy = GameScenes.Object( "Dummy", position: StationPosition + new Vector3( 400f, -250f, 0f ) );
		dummy.Components.Create<DummyTarget>();
		GameScenes.Collider( dummy, new Vector3( 30f, 30f, 70f ), new Vector3( 0f, 0f, 35f ) );
		GameScenes.Model( dummy, Color.White );
	}
}
