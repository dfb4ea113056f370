using Sandbox;

/// <summary>
/// Une ligne de table de loot (coffres <see cref="ChestLootTable"/>, cadavres <see cref="CreatureLootDropper"/>) :
/// tirage indépendant de <see cref="SpawnChancePercent"/> %, puis <see cref="MinCount"/>…<see cref="MaxCount"/> unités
/// (voir <see cref="LootTableRoller"/>).
/// </summary>
public sealed class ChestLootRollEntry
{
	[Property] public ChestLootItemKind Kind { get; set; } = ChestLootItemKind.Resource;

	/// <summary>Identifiant de ressource (<see cref="ChestLootItemKind.Resource"/>).</summary>
	[Property] public string ResourceId { get; set; } = "";

	/// <summary>Type de munition (<see cref="ChestLootItemKind.Ammo"/>).</summary>
	[Property] public AmmoType AmmoType { get; set; }

	/// <summary>Identifiant d’arme (<see cref="ChestLootItemKind.Weapon"/>), voir weapons.json.</summary>
	[Property] public string WeaponId { get; set; } = "";

	/// <summary>Probabilité 0–100 % que la ligne donne quelque chose.</summary>
	[Property, Range( 0f, 100f )] public float SpawnChancePercent { get; set; } = 100f;

	[Property] public int MinCount { get; set; } = 1;

	[Property] public int MaxCount { get; set; } = 1;
}
