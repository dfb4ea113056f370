/*
 * Groups characters, animals and vehicles into sides; an unset value means Neutral.
 */
using Sandbox;

public enum Faction
{
	Neutral,
	Player,
	HumanEnemy,
	Brumeux,
	AnimalNeutral,
	AnimalHostile,
	VehicleCivilian,
	VehicleMilitary
}
