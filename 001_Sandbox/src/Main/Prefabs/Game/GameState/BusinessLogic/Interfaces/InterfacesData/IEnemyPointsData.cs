/*
 * Read-only enemy points total, together with the current threshold and a progress fraction.
 */
namespace Sandbox.Main.Prefabs.Game.GameState.BusinessLogic.Interfaces.InterfacesData;

public interface IEnemyPointsData {
	int Points { get; }
	int CurrentThreshold { get; }
	float ProgressFraction { get; }
}
