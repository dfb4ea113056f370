/// <summary>
/// Nine anchor positions on a three-by-three grid, numbered row by row from TopLeft (0) to
/// BottomRight (8).
/// </summary>
public enum MenuButtonAnchor {
	TopLeft = 0,
	TopCenter,
	TopRight,
	CenterLeft,
	Center,
	CenterRight,
	BottomLeft,
	BottomCenter,
	BottomRight
}
