/// <summary>
/// Immutable value-compared record grouping a resource ID, heal type, amount, per-second rate and
/// duration.
/// </summary>
public readonly record struct HealItemDefinition(
	string ResourceId,
	HealItemType HealType,
	float HealAmount,
	float HealPerSecond,
	float DurationSeconds );
