/*
 * Read-only hero points total as one integer.
 */
namespace Sandbox.Main.Prefabs.Game.Hero.BusinessLogic.Interfaces.InterfacesData;

public interface IHeroPointsData {
	int Points { get; }
}
