namespace Sandbox003.Example.Scenes;

public static partial class WorldScene
{
	/// <summary>A few ground pickups on the station platform: sticks, stones and berries.</summary>
	private static void BuildPickups()
	{
		Pickup( "stick", 3, StationPosition + new Vector3( 200f, -300f, 0f ) );
		Pickup( "pierre", 2, StationPosition + new Vector3( -200f, -300f, 0f ) );
		Pickup( "berry", 4, StationPosition + new Vector3( 0f, -400f, 0f ) );
	}

	/// <summary>A pickup as its prefab is: WorldPickup and Rigidbody on the root, a child "Visual" with a model and a box.</summary>
	private static void Pickup( string resourceId, int count, Vector3 position )
	{
		var go = GameScenes.Object( $"Pickup_{resourceId}", position: position );
		var pickup = go.Components.Create<WorldPickup>();
		pickup.DefaultResourceId = resourceId;
		pickup.DefaultResourceCount = count;
		go.Components.Create<Rigidbody>();

		var visual = GameScenes.Object( "Visual", go );
		GameScenes.Model( visual, Color.White );
		GameScenes.Collider( visual, new Vector3( 16f, 16f, 16f ), new Vector3( 0f, 0f, 8f ) );
	}
}
