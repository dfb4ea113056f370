// Stand-in for the game engine: editor gizmos and debug drawing. There is no editor or picture, so nothing is
// drawn.
namespace Sandbox;

public static class Gizmo
{
	public static GizmoDraw Draw { get; } = new();

	public class GizmoDraw
	{
		public Color Color { get; set; } = Color.White;

		public void Line( in Vector3 from, in Vector3 to )
		{
		}

		public void LineBBox( in BBox box )
		{
		}
	}
}

public static class DebugOverlay
{
	public static void Line( Vector3 from, Vector3 to, Color color = default, float duration = 0f, Transform transform = default, bool overlay = true )
	{
	}
}
