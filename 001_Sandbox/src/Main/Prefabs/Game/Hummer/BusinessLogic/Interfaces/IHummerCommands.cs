/*
 * Single strike command for the hummer, with no parameters.
 */
namespace Sandbox.Main.Prefabs.Game.Hummer.BusinessLogic.Interfaces;

public interface IHummerCommands {
	void strike();
}
