using Sandbox.Main.Prefabs.Game.Console.BusinessLogic.Interfaces;

namespace Sandbox.Main.Prefabs.Game.Console.BusinessLogic.Commands.Handlers;

/// <summary>
/// Команда возобновления ходьбы героя.
/// </summary>
public sealed class HeroWalkResumeCommand : IConsoleCommand
{
	/// <summary>
	/// Имя команды.
	/// </summary>
	public string Path => "hero walk resume";

	/// <summary>
	/// Краткое описание команды.
	/// </summary>
	public string Summary => "Возобновить автоматическую ходьбу героя.";

	/// <summary>
	/// Выполняет возобновление ходьбы.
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
			return ConsoleCommandResult.failure( "Использование: hero walk resume" );
		}

		if ( context.HeroMovement is null )
		{
			return ConsoleCommandResult.failure( "Герой недоступен." );
		}

		// A false return is reported as walking already being active, not as an error in the hero.
		if ( !context.HeroMovement.resumeWalk() )
		{
			return ConsoleCommandResult.failure( "Ходьба героя уже возобновлена." );
		}

		return ConsoleCommandResult.success( "Ходьба героя возобновлена." );
	}
}
