/// <summary>
/// Byte-sized kind of a dropped item, with fixed numeric values.
/// </summary>
public enum ItemGroundKind : byte
{
	Weapon = 0,
	Ammo = 1,
	Resource = 2
}
