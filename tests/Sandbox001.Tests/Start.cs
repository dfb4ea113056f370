using Sandbox001.Example.Scenes;

// Game time, input and the active scene are global: the tests run one at a time.
[assembly: CollectionBehavior( DisableTestParallelization = true )]

namespace Sandbox001.Tests;

/// <summary>Starts a scene the way the example does, with a fresh data folder, and drives it through the console host.</summary>
internal static class Start
{
	public static ConsoleHost Load( SceneFile file )
	{
		FileSystem.SetDataFolder( Directory.CreateTempSubdirectory( "sandbox001-tests-" ).FullName );
		GameScenes.Register();
		new Scene().Load( file );
		var host = new ConsoleHost();
		host.Tick( 2 );
		return host;
	}

	/// <summary>Runs each host command, then one frame, so what they changed is built and started.</summary>
	public static void Run( this ConsoleHost host, params string[] commands )
	{
		foreach ( var command in commands )
		{
			host.Execute( command );
			host.Tick( 1 );
		}
	}

	public static T Get<T>() => Game.ActiveScene.GetAllComponents<T>().FirstOrDefault();
}
