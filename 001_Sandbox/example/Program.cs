using Sandbox001.Example.Scenes;

// Game 1's start: the console keeps its history and the sound settings beside the program, the three
// scenes are registered, the menu is loaded and shown for one frame, and the console host reads commands from stdin.
FileSystem.SetDataFolder( Path.Combine( AppContext.BaseDirectory, "data" ) );
GameScenes.Register();
new Scene().Load( GameScenes.Menu );
var host = new ConsoleHost();
host.Tick( 1 );
host.Run();
