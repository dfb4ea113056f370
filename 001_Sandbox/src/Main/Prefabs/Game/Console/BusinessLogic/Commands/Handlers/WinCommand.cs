using Sandbox.Main.Prefabs.Game.Console.BusinessLogic.Interfaces;

namespace Sandbox.Main.Prefabs.Game.Console.BusinessLogic.Commands.Handlers;

/// <summary>
/// Команда моментальной победы.
/// </summary>
public sealed class WinCommand : IConsoleCommand
{
	/// <summary>
	/// Имя команды.
	/// </summary>
	public string Path => "win";

	/// <summary>
	/// Краткое описание команды.
	/// </summary>
	public string Summary => "Моментальная победа.";

	/// <summary>
	/// Выполняет моментальную победу текущей игровой сессии.
	/// </summary>
	/// <param name="context">
	/// Контекст выполнения команды.
	/// </param>
	/// <param name="args">
	/// Аргументы команды.
	/// </param>
	/// <returns>
	/// Успешный результат с текстом победы либо ошибка при отсутствии сервиса.
	/// </returns>
	public ConsoleCommandResult execute( IConsoleCommandContext context, IReadOnlyList<string> args )
	{
		// Arguments are not checked and any are ignored. A missing service is reported as the Game
		// component being absent from the scene.
		if ( context.GameWin is null )
		{
			return ConsoleCommandResult.failure( "Компонент Game не найден в сцене." );
		}

		// win() returns nothing, so success is always reported once the service exists.
		context.GameWin.win();
		return ConsoleCommandResult.success( "Победа!" );
	}
}
