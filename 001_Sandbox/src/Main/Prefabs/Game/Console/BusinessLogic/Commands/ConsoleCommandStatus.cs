/*
 * Lists the three outcomes a console command can report: success, failure or unknown.
 */
using Sandbox.Main.Prefabs.Game.Console.BusinessLogic.Interfaces;

namespace Sandbox.Main.Prefabs.Game.Console.BusinessLogic.Commands;

public enum ConsoleCommandStatus {
	Success,
	Failure,
	Unknown
}
