// Stand-in for the game engine: the mouse, positioned by the console host (screen pixels).
namespace Sandbox;

public static class Mouse
{
	private static Vector2 positionAtFrameStart;

	public static Vector2 Position { get; internal set; }

	/// <summary>How far the mouse moved since the end of the previous frame.</summary>
	public static Vector2 Delta => Position - positionAtFrameStart;

	public static MouseVisibility Visibility { get; set; }
	public static string CursorType { get; set; }

	internal static void EndFrame() => positionAtFrameStart = Position;
}

public enum MouseVisibility
{
	Auto,
	Visible
}
