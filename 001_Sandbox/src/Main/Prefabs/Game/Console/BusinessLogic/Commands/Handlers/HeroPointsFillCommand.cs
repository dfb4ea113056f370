using Sandbox.Main.Prefabs.Game.Console.BusinessLogic.Interfaces;

namespace Sandbox.Main.Prefabs.Game.Console.BusinessLogic.Commands.Handlers;

/// <summary>
/// Команда мгновенного заполнения шкалы очков героя.
/// </summary>
public sealed class HeroPointsFillCommand : IConsoleCommand
{
	/// <summary>
	/// Имя команды.
	/// </summary>
	public string Path => "hero points fill";

	/// <summary>
	/// Краткое описание команды.
	/// </summary>
	public string Summary => "Мгновенно заполнить шкалу очков героя.";

	/// <summary>
	/// Выполняет заполнение шкалы очков.
	/// </summary>
	/// <param name="context">
	/// Контекст выполнения команды.
	/// </param>
	/// <param name="args">
	/// Аргументы команды.
	/// </param>
	/// <returns>
	/// Результат выполнения команды.
	/// </returns>
	public ConsoleCommandResult execute( IConsoleCommandContext context, IReadOnlyList<string> args )
	{
		// The command takes no arguments, so any extra word is rejected rather than ignored.
		if ( args.Count > 0 )
		{
			return ConsoleCommandResult.failure( "Использование: hero points fill" );
		}

		if ( context.HeroProgression is null )
		{
			return ConsoleCommandResult.failure( "Герой недоступен." );
		}

		// A false return is reported as the bar already being full, so no success message appears
		// twice in a row.
		if ( !context.HeroProgression.debugFillPointsBar() )
		{
			return ConsoleCommandResult.failure( "Шкала очков уже заполнена." );
		}

		return ConsoleCommandResult.success( "Шкала очков героя заполнена." );
	}
}
