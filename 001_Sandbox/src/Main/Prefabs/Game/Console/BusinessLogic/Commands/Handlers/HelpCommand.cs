using System.Text;
using Sandbox.Main.Prefabs.Game.Console.BusinessLogic.Interfaces;

namespace Sandbox.Main.Prefabs.Game.Console.BusinessLogic.Commands.Handlers;

/// <summary>
/// Команда вывода списка доступных команд консоли.
/// </summary>
public sealed class HelpCommand : IConsoleCommand
{
	/// <summary>
	/// Создаёт команду вывода справки.
	/// </summary>
	/// <param name="registry">
	/// Реестр, из которого перечисляются известные команды.
	/// </param>
	public HelpCommand( ConsoleCommandRegistry registry )
	{
		this.registry = registry;
	}

	/// <summary>
	/// Имя команды.
	/// </summary>
	public string Path => "help";

	/// <summary>
	/// Краткое описание команды.
	/// </summary>
	public string Summary => "Показать список доступных команд.";

	/// <summary>
	/// Сообщает о результате выполнения.
	/// </summary>
	/// <param name="context">
	/// Контекст выполнения команды.
	/// </param>
	/// <param name="args">
	/// Аргументы команды.
	/// </param>
	/// <returns>
	/// Список доступных команд.
	/// </returns>
	public ConsoleCommandResult execute( IConsoleCommandContext context, IReadOnlyList<string> args )
	{
		var output = new StringBuilder();
		output.AppendLine( "Доступные команды:" );

		// The help entry itself is left out, and the rest are sorted by path so the output order
		// does not depend on registration order.
		foreach ( var command in registry.listCommands()
			.Where( c => c.Path != Path )
			.OrderBy( c => c.Path ) )
		{
			output.Append( "  " );
			output.Append( command.Path );
			output.Append( " — " );
			output.AppendLine( command.Summary );
		}

		// TrimEnd drops the newline left by the last AppendLine. If help is the only registered
		// command, only the header line is returned.
		return ConsoleCommandResult.success( output.ToString().TrimEnd() );
	}

	readonly ConsoleCommandRegistry registry;
}
