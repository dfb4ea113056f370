using Sandbox003.Example.Scenes;

[assembly: CollectionBehavior( DisableTestParallelization = true )]

namespace Sandbox003.Tests;

/// <summary>Starts the game the way the example does, on a scene built by its builders.</summary>
internal static class World
{
	public static ConsoleHost Load( SceneFile file )
	{
		GameScenes.Register();
		new Scene().Load( file );
		var host = new ConsoleHost();
		host.Tick( 1 );
		return host;
	}

	/// <summary>Loads the world and stands the player at <paramref name="position"/>, turned to <paramref name="yaw"/>.</summary>
	public static (ConsoleHost Host, PlayerController Player) Stand( Vector3 position, float yaw )
	{
		var host = Load( GameScenes.World );
		var player = GameManager.LocalPlayer;
		player.WorldPosition = position;
		player.WorldRotation = Rotation.FromYaw( yaw );
		host.Tick( 1 );
		return (host, player);
	}

	public static GameObject Named( string name ) => Game.ActiveScene.GetAllObjects( true ).First( go => go.Name == name );

	public static T Named<T>( string name ) => Named( name ).Components.Get<T>();

	/// <summary>Presses the mouse on the panel holding <paramref name="from"/>, moves it to (<paramref name="x"/>, <paramref name="y"/>) and lets go there.</summary>
	public static void Drag( this ConsoleHost host, string from, int x, int y )
	{
		host.Execute( $"down {from}" );
		host.Execute( $"mouse {x} {y}" );
		host.Execute( "up" );
	}

	public static void Near( Vector3 expected, Vector3 actual, float tolerance = 0.01f ) =>
		Assert.True( (expected - actual).Length < tolerance, $"{actual} is not {expected}" );
}
