/*
 * Read-only hero level, current threshold and progress fraction.
 */
namespace Sandbox.Main.Prefabs.Game.Hero.BusinessLogic.Interfaces.InterfacesData;

public interface IHeroProgressionData {
	int Level { get; }
	int CurrentThreshold { get; }
	float ProgressFraction { get; }
}
