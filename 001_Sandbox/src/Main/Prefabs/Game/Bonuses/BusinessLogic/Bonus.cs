/*
 * Finds the first scene object carrying HeroTag and, if it is still valid, passes it to the
 * subclass's applyToHero; otherwise apply does nothing.
 */
namespace Sandbox.Main.Prefabs.Game.Bonuses.BusinessLogic;

public abstract class Bonus : Component, IBonus
{
	[Property] [DefaultValue( "player" )] public string HeroTag { get; set; } = "player";

	public void apply()
	{
		var hero = findHero();
		if ( hero is null || hero.IsValid() is false ) return;
		applyToHero( hero );
	}

	protected abstract void applyToHero( GameObject hero );

	private GameObject? findHero()
	{
		// With several tagged objects, whichever the scene enumerates first is used.
		foreach ( var candidate in Scene.FindAllWithTag( HeroTag ) ) return candidate;
		return null;
	}

	public abstract string BonusName { get; }
}
