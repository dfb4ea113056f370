/*
 * Movement contract: BushBossInputController sets move input every update and requests a dash when
 * its action is pressed.
 */
namespace Sandbox.Main.Prefabs.Game.Bosses.Bush.BusinessLogic.Interfaces;

public interface IBushBossMovementInput
{
	void setMoveInput(Vector2 input);

	void requestDash();
}
