// Stand-in for the game engine: an axis-aligned box.
public struct BBox
{
	public Vector3 Mins;
	public Vector3 Maxs;

	public BBox( Vector3 mins, Vector3 maxs )
	{
		Mins = mins;
		Maxs = maxs;
	}

	public static BBox FromPositionAndSize( Vector3 center, Vector3 size ) => new( center - size * 0.5f, center + size * 0.5f );
}
