/*
 * Single entry point that takes a string and puts it into the debug console's input.
 */
namespace Sandbox.Main.Prefabs.Game.Console.BusinessLogic.Interfaces.Commands;

public interface IDebugConsoleInput {
	void pasteText(string text);
}
