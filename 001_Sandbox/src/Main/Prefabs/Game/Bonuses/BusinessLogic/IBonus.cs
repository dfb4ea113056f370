/*
 * Contract for a bonus that exposes a name and can be applied.
 */
namespace Sandbox.Main.Prefabs.Game.Bonuses.BusinessLogic;

public interface IBonus
{
	string BonusName { get; }

	void apply();
}
