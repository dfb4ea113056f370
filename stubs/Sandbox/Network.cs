// Stand-in for the game engine: lobby settings and the lobby list entries (the list is always empty).
namespace Sandbox.Network;

public class LobbyConfig
{
}

public struct LobbyInformation
{
	public ulong LobbyId { get; set; }
	public string Name { get; set; }
}
