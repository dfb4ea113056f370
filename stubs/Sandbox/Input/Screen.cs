// Stand-in for the game engine: the screen, a fixed 1920x1080 (there is no window).
namespace Sandbox;

public static class Screen
{
	public static float Width => 1920f;
	public static float Height => 1080f;
}
