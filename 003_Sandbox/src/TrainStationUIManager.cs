/*
 * Holds the one station terminal whose UI is open: Open stores only a valid terminal, Close clears
 * it, and IsOpen also turns false once that terminal becomes invalid.
 */
using Sandbox;

/// <summary>Terminal de gare actuellement ouvert (UI locale au client).</summary>
public static class TrainStationUIManager
{
	public static TrainStationTerminal ActiveTerminal { get; private set; }
	public static bool IsOpen => ActiveTerminal != null && ActiveTerminal.IsValid;

	public static void Open( TrainStationTerminal terminal )
	{
		if ( terminal == null || !terminal.IsValid ) return;
		ActiveTerminal = terminal;
	}

	public static void Close()
	{
		ActiveTerminal = null;
	}
}
