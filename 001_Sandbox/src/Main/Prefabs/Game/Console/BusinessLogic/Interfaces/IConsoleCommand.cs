/*
 * Contract for a console command: a Path and a Summary describe it, and execute receives the
 * shared context and the argument list and returns a ConsoleCommandResult.
 */
using System.Collections.Generic;
using Sandbox.Main.Prefabs.Game.Console.BusinessLogic.Commands;

namespace Sandbox.Main.Prefabs.Game.Console.BusinessLogic.Interfaces;

public interface IConsoleCommand {
	string Path { get; }
	string Summary { get; }
	/// <summary>
	/// args is typed as IReadOnlyList, so this reference offers no way to add or remove arguments.
	/// </summary>
	ConsoleCommandResult execute(IConsoleCommandContext context, IReadOnlyList<string> args);
}
