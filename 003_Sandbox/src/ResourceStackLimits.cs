/// <summary>Plafonds de stack pour les ressources inventaire (délégué à <see cref="GameItemCatalog"/>).</summary>
public static class ResourceStackLimits
{
	public static int GetMaxStack( string resourceId )
	{
		return GameItemCatalog.GetMaxStack( resourceId );
	}
}
