// Stand-in for the game engine: networking for a single local host. The host is the only connection; RPCs
// are plain calls and synced properties plain properties.
using Sandbox.Network;

namespace Sandbox;

public static class Networking
{
	public static bool IsHost => true;
	public static bool IsActive { get; private set; }

	/// <summary>Goes active and tells every INetworkListener of the active scene that the host joined.</summary>
	public static void CreateLobby( LobbyConfig config )
	{
		IsActive = true;
		foreach ( var listener in Game.ActiveScene?.GetAllComponents<Component.INetworkListener>() ?? [] )
			listener.OnActive( Connection.Local );
	}

	public static void Disconnect() => IsActive = false;

	/// <summary>There are no other lobbies.</summary>
	public static Task<List<LobbyInformation>> QueryLobbies() => Task.FromResult( new List<LobbyInformation>() );

	public static bool Connect( ulong lobbyId ) => false;
}

public sealed class Connection
{
	private Connection()
	{
	}

	/// <summary>The local host.</summary>
	public static Connection Local { get; } = new();

	public static IReadOnlyList<Connection> All { get; } = [Local];

	public string DisplayName => "Host";

	/// <summary>True for the host's connection, the only one here.</summary>
	public bool IsHost => this == Local;

	public override string ToString() => DisplayName;
}

public static class Rpc
{
	/// <summary>Who called the RPC being run: always the local host.</summary>
	public static Connection Caller => Connection.Local;

	[AttributeUsage( AttributeTargets.Method )]
	public sealed class HostAttribute( NetFlags flags = 0 ) : Attribute
	{
		public NetFlags Flags { get; } = flags;
	}

	[AttributeUsage( AttributeTargets.Method )]
	public sealed class OwnerAttribute( NetFlags flags = 0 ) : Attribute
	{
		public NetFlags Flags { get; } = flags;
	}

	[AttributeUsage( AttributeTargets.Method )]
	public sealed class BroadcastAttribute( NetFlags flags = 0 ) : Attribute
	{
		public NetFlags Flags { get; } = flags;
	}
}

[Flags]
public enum NetFlags
{
	Reliable = 1,
}
