/*
 * An immutable outcome of a console command: a status and a message shown to the user.
 */
namespace Sandbox.Main.Prefabs.Game.Console.BusinessLogic.Commands;

/// <summary>
/// Результат выполнения консольной команды.
/// </summary>
public sealed class ConsoleCommandResult
{
	public ConsoleCommandStatus Status { get; init; }
	public string Message { get; init; } = "";

	public static ConsoleCommandResult success( string message )
		=> new() { Status = ConsoleCommandStatus.Success, Message = message };

	public static ConsoleCommandResult failure( string message )
		=> new() { Status = ConsoleCommandStatus.Failure, Message = message };

	/// <summary>
	/// Wraps the raw input line in quotes and adds a hint to type help.
	/// </summary>
	public static ConsoleCommandResult unknown( string line )
		=> new()
		{
			Status = ConsoleCommandStatus.Unknown,
			Message = $"Неизвестная команда: \"{line}\". Введите help."
		};
}
