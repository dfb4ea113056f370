/*
 * Read-only console view made of an open flag, the current input buffer and the history lines,
 * where DebugConsoleLineKind marks each line as a command, an output or an error.
 */
using System.Collections.Generic;

namespace Sandbox.Main.Prefabs.Game.Console.BusinessLogic.Interfaces.InterfacesData;

public enum DebugConsoleLineKind {
	Command,
	Output,
	Error
}

public interface IDebugConsoleData {
	bool IsOpen { get; }
	string Buffer { get; }
	IReadOnlyList<DebugConsoleLine> Lines { get; }
}
