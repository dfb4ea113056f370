// Stand-in for the game engine: a screen rectangle (x/y is the top-left corner, in pixels).
public struct Rect
{
	public float Left;
	public float Top;
	public float Width;
	public float Height;

	public Rect( float x, float y, float width, float height )
	{
		Left = x;
		Top = y;
		Width = width;
		Height = height;
	}

	public readonly float Right => Left + Width;
	public readonly float Bottom => Top + Height;
}
