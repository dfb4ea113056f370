// Stand-in for the game engine: the running application, the player's preferences and the game instance
// (key bindings). There is no client application here: preferences hold values and the game instance holds the binds
// it is given.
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
	/// <summary>The running game instance: one that holds the binds it is given.</summary>
	static IGameInstance Current { get; set; } = new GameInstance();

	void SetBind( string action, string key );
	void SaveBinds();
	void ResetBinds();
}

/// <summary>The console host's game instance: the binds set, by action name.</summary>
internal sealed class GameInstance : IGameInstance
{
	private readonly Dictionary<string, string> binds = new( StringComparer.OrdinalIgnoreCase );

	public void SetBind( string action, string key ) => binds[action] = key;

	public void SaveBinds()
	{
		// The binds live as long as the program: there is no user profile to write them to.
	}

	public void ResetBinds() => binds.Clear();

	internal bool TryGetBind( string action, out string key ) => binds.TryGetValue( action, out key );
}
