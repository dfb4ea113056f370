/*
 * Read-only record of the latest strike: a sequence counter, a position, LastStrikeRadius and a
 * separate LastStrikeRadiusZ.
 */
namespace Sandbox.Main.Prefabs.Game.Hummer.BusinessLogic.Interfaces.InterfacesData;

public interface IHummerStrikeData {
	int StrikeSequence { get; }
	Vector3 LastStrikePosition { get; }
	float LastStrikeRadius { get; }
	float LastStrikeRadiusZ { get; }
}
