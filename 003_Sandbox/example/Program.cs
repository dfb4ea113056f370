using Sandbox003.Example.Scenes;

// Game 2's start: the local settings are kept beside the program, the main menu and the world scene are
// registered, the menu is loaded and shown for one frame, and the console host reads commands from stdin.
FileSystem.SetDataFolder( Path.Combine( AppContext.BaseDirectory, "data" ) );
GameScenes.Register();
new Scene().Load( GameScenes.MainMenu );
var host = new ConsoleHost();
host.Tick( 1 );
host.Run();
