/*
 * Read-only boss health view that exposes a fraction and a dead flag, so consumers can read health
 * but cannot change it.
 */
namespace Sandbox.Main.Prefabs.Game.Bosses.Shared.BusinessLogic.Interfaces.InterfacesData;

public interface IBossHealthData {
	float HealthFraction { get; }
	bool IsDead { get; }
}
