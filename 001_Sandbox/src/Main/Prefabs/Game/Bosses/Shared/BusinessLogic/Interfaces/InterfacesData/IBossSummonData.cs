/*
 * Read-only summon state that gives the charge both as a fraction and as integer points against a
 * capacity, plus readiness and activity flags and a focus GameObject.
 */
namespace Sandbox.Main.Prefabs.Game.Bosses.Shared.BusinessLogic.Interfaces.InterfacesData;

public interface IBossSummonData {
	float ChargeFraction { get; }

	int ChargePoints { get; }

	int ChargeCapacity { get; }

	bool IsFull { get; }

	bool CanSummon { get; }

	bool IsBossActive { get; }

	GameObject FocusTarget { get; }
}
