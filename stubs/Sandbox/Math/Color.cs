// Stand-in for the game engine: an RGBA colour with components from 0 to 1.
public struct Color
{
	public float r;
	public float g;
	public float b;
	public float a;

	public Color( float r, float g, float b, float a = 1f )
	{
		this.r = r;
		this.g = g;
		this.b = b;
		this.a = a;
	}

	public static readonly Color White = new( 1, 1, 1 );
	public static readonly Color Black = new( 0, 0, 0 );
	public static readonly Color Gray = new( 0.5f, 0.5f, 0.5f );
	public static readonly Color Red = new( 1, 0, 0 );
	public static readonly Color Green = new( 0, 1, 0 );
	public static readonly Color Yellow = new( 1, 1, 0 );
	public static readonly Color Cyan = new( 0, 1, 1 );
	public static readonly Color Magenta = new( 1, 0, 1 );
	public static readonly Color Orange = new( 1, 0.5f, 0 );
	public static readonly Color Transparent = new( 0, 0, 0, 0 );

	public readonly Color WithAlpha( float alpha ) => new( r, g, b, alpha );

	/// <summary>From a 0xRRGGBBAA value.</summary>
	public static Color FromRgba( uint rgba ) =>
		new( ((rgba >> 24) & 0xFF) / 255f, ((rgba >> 16) & 0xFF) / 255f, ((rgba >> 8) & 0xFF) / 255f, (rgba & 0xFF) / 255f );
}
