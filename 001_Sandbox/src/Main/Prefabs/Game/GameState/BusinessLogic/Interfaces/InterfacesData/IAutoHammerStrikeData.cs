/*
 * Read-only settings for automatic hammer strikes: an active flag, a level, a base interval, a
 * per-level frequency multiplier and a search radius.
 */
namespace Sandbox.Main.Prefabs.Game.GameState.BusinessLogic.Interfaces.InterfacesData;

public interface IAutoHammerStrikeData {
	bool IsActive { get; }
	int Level { get; }
	float BaseStrikeInterval { get; }
	float FrequencyMultiplierPerLevel { get; }
	float SearchRadius { get; }
}
