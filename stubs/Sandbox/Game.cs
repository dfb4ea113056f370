// Stand-in for the game engine: the running game (one active scene, the shared random, closing).
namespace Sandbox;

public static class Game
{
	/// <summary>The scene new GameObjects join; the last Scene created.</summary>
	public static Scene ActiveScene { get; internal set; }

	public static Random Random { get; set; } = new();

	public static bool IsPlaying => true;
	public static bool IsEditor => false;

	/// <summary>Set by Close; the console host stops reading commands.</summary>
	public static bool IsClosing { get; internal set; }

	public static void Close() => IsClosing = true;

	/// <summary>The engine's own overlays: nothing to show here.</summary>
	public static class Overlay
	{
		public static void ShowBinds() { }
		public static void ShowSettingsModal( string page ) { }
	}
}
