using Sandbox.Main.Prefabs.Game.Console.BusinessLogic.Interfaces;

namespace Sandbox.Main.Prefabs.Game.Console.BusinessLogic.Commands.Handlers;

/// <summary>
/// Команда остановки ходьбы героя.
/// </summary>
public sealed class HeroWalkStopCommand : IConsoleCommand
{
	/// <summary>
	/// Имя команды.
	/// </summary>
	public string Path => "hero walk stop";

	/// <summary>
	/// Краткое описание команды.
	/// </summary>
	public string Summary => "Остановить автоматическую ходьбу героя.";

	/// <summary>
	/// Выполняет остановку ходьбы.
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
		// The command takes no arguments, and extra words produce the usage hint.
		if ( args.Count > 0 )
		{
			return ConsoleCommandResult.failure( "Использование: hero walk stop" );
		}

		if ( context.HeroMovement is null )
		{
			return ConsoleCommandResult.failure( "Герой недоступен." );
		}

		// A false return is reported as walking already being stopped, not as an error in the
		// hero.
		if ( !context.HeroMovement.stopWalk() )
		{
			return ConsoleCommandResult.failure( "Ходьба героя уже остановлена." );
		}

		return ConsoleCommandResult.success( "Ходьба героя остановлена." );
	}
}
