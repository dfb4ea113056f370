using System;

/// <summary>Valeur de faim rendue par chaque ressource mangeable (double-clic dans l’inventaire).</summary>
public static class FoodValueCatalog
{
	public static bool TryGetHungerValue( string normalizedResourceId, out float hungerRestore ) => throw new NotImplementedException();
}
