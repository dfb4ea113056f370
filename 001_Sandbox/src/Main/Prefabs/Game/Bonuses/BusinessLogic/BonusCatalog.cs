/*
 * Picks a random concrete Bonus subclass from the type library and creates it as a component on
 * the host. Returns null for an invalid host or when no concrete subclass exists.
 */
namespace Sandbox.Main.Prefabs.Game.Bonuses.BusinessLogic;

public static class BonusCatalog
{
	public static IBonus? createRandom( GameObject host )
	{
		if ( host is null || host.IsValid() is false ) return null;

		var types = collectBonusTypes();
		if ( types.Count == 0 ) return null;

		var picked = types[Sandbox.Game.Random.Int( 0, types.Count - 1 )];
		return host.Components.Create( picked, true ) as IBonus;
	}

	private static List<Sandbox.TypeDescription> collectBonusTypes()
	{
		return TypeLibrary.GetTypes<Bonus>()
			.Where( type => type.IsAbstract is false )
			.ToList();
	}
}
