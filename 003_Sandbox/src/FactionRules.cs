/// <summary>Règles simples d’hostilité pour dégâts / perception / IA.</summary>
public static class FactionRules
{
	// True if an attacker in attacker should damage victim.
	// Brumeux is treated like human enemies for the player.
	public static bool IsHostile( Faction attacker, Faction victim )
	{
		if ( attacker == Faction.Player )
		{
			return victim == Faction.HumanEnemy
				|| victim == Faction.Brumeux
				|| victim == Faction.AnimalHostile
				|| victim == Faction.VehicleMilitary;
		}

		if ( attacker == Faction.HumanEnemy || attacker == Faction.Brumeux || attacker == Faction.AnimalHostile )
			return victim == Faction.Player;

		return false;
	}
}
