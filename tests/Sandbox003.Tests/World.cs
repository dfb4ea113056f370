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
}
