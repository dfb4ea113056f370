/*
 * Marks which of three item kinds a chest loot entry holds.
 */
using Sandbox;

public enum ChestLootItemKind
{
	Resource,
	Ammo,
	Weapon,
}
