// Stand-in for the game engine: the camera. Nothing is rendered, but screen and world positions map onto each
// other through a plain perspective projection: the camera looks along its WorldRotation.Forward with a
// horizontal field of view of 60 degrees onto a Screen.Width x Screen.Height screen.
namespace Sandbox;

public class CameraComponent : Component
{
	private const float FieldOfView = 60f;

	[Property] public bool IsMainCamera { get; set; } = true;

	/// <summary>Draws 2D over this camera's picture (nothing is drawn).</summary>
	public HudPainter Hud { get; } = new();

	/// <summary>The ray from the camera through the screen pixel (0,0 top left).</summary>
	public Ray ScreenPixelToRay( Vector3 pixel )
	{
		var x = pixel.x / Screen.Width * 2f - 1f;
		var y = 1f - pixel.y / Screen.Height * 2f;
		var rotation = WorldRotation;
		var direction = rotation.Forward + rotation.Right * (x * TanHalfWidth) + rotation.Up * (y * TanHalfHeight);
		return new Ray( WorldPosition, direction.Normal );
	}

	/// <summary>
	/// Where the point is on screen: x and y from 0 to 1 (0,0 top left), z its distance in front of the camera
	/// (negative behind it).
	/// </summary>
	public Vector3 PointToScreenNormal( Vector3 world )
	{
		var rotation = WorldRotation;
		var offset = world - WorldPosition;
		var depth = Vector3.Dot( offset, rotation.Forward );
		var divisor = MathF.Abs( depth ) < 0.0001f ? 0.0001f : depth;
		var x = Vector3.Dot( offset, rotation.Right ) / (divisor * TanHalfWidth);
		var y = Vector3.Dot( offset, rotation.Up ) / (divisor * TanHalfHeight);
		return new Vector3( 0.5f + x * 0.5f, 0.5f - y * 0.5f, depth );
	}

	private static float TanHalfWidth => MathF.Tan( FieldOfView * 0.5f * MathF.PI / 180f );
	private static float TanHalfHeight => TanHalfWidth * Screen.Height / Screen.Width;
}

/// <summary>2D drawing on the screen; nothing is drawn here.</summary>
public class HudPainter
{
	public void DrawRect( Rect rect, Color color )
	{
	}

	public void DrawTexture( Texture texture, Rect rect )
	{
	}
}
