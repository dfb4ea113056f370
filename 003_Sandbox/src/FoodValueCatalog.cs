using System;
using System.Collections.Generic;

/// <summary>Valeur de faim rendue par chaque ressource mangeable (double-clic dans l’inventaire).</summary>
public static class FoodValueCatalog
{
	private static readonly Dictionary<string, float> HungerByResource = new( StringComparer.Ordinal )
	{
		["berry"] = 5f,
		["rabbit_meat"] = 20f,
		// Plats du feu de camp (config/campfire_cooking.json).
		["cooked_rabbit_meat"] = 35f,
		["rabbit_stew"] = 50f,
	};

	public static bool TryGetHungerValue( string normalizedResourceId, out float hungerRestore ) =>
		HungerByResource.TryGetValue( normalizedResourceId ?? "", out hungerRestore );
}
