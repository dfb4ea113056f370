using Sandbox;

/// <summary>
/// The two kinds of healing item the player can use.
/// 
/// Instant   — heals instantly.
/// OverTime  — heals gradually over a duration.
/// </summary>
public enum HealItemType
{
	Instant,
	OverTime
}
