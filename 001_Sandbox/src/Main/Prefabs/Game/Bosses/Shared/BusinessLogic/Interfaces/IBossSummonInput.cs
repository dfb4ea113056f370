/*
 * Boss summon contract: addCharge receives an integer gained amount, and summon takes no
 * arguments.
 */
namespace Sandbox.Main.Prefabs.Game.Bosses.Shared.BusinessLogic.Interfaces;

public interface IBossSummonInput
{
	void addCharge(int gained);

	void summon();
}
