/*
 * One console output line: its text and a kind, such as command echo, output or error.
 */
namespace Sandbox.Main.Prefabs.Game.Console.BusinessLogic.Interfaces.InterfacesData;

/// <summary>Строка вывода консоли.</summary>
public readonly struct DebugConsoleLine
{
    public string Text { get; init; }
    public DebugConsoleLineKind Kind { get; init; }
}
