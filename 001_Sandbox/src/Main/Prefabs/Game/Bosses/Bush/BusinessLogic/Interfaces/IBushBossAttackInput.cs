/*
 * Attack request contract; BushBossInputController calls it when the attack action is pressed.
 */
namespace Sandbox.Main.Prefabs.Game.Bosses.Bush.BusinessLogic.Interfaces;

public interface IBushBossAttackInput
{
	void requestAttack();
}
