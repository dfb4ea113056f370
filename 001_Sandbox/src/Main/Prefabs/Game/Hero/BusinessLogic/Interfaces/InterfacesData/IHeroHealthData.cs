/*
 * Read-only hero health: the current value, the maximum and a fraction.
 */
namespace Sandbox.Main.Prefabs.Game.Hero.BusinessLogic.Interfaces.InterfacesData;

public interface IHeroHealthData {
	float CurrentHealth { get; }
	float MaxHealth { get; }
	float HealthFraction { get; }
}
