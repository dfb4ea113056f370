// Stand-in for the game engine: the running application, the player's preferences and the game instance
// (key bindings). There is no client application here: preferences hold values and there is no game instance.
namespace Sandbox;

public static class Application
{
	public static bool IsDedicatedServer => false;
}

public static class Preferences
{
	public static float MusicVolume { get; set; } = 1f;
	public static float VoipVolume { get; set; } = 1f;
}

public interface IGameInstance
{
	/// <summary>The running game instance: none in the console host.</summary>
	static IGameInstance Current { get; set; }

	void SetBind( string action, string key );
	void SaveBinds();
	void ResetBinds();
}
