using System.Globalization;
using Sandbox.Main.Prefabs.Game.Console.BusinessLogic.Interfaces;

namespace Sandbox.Main.Prefabs.Game.Console.BusinessLogic.Commands.Handlers;

/// <summary>
/// Команда нанесения урона игроку через тег.
/// </summary>
public sealed class PlayerDamageCommand : IConsoleCommand
{
	/// <summary>
	/// Имя команды.
	/// </summary>
	public string Path => "player damage";

	/// <summary>
	/// Краткое описание команды.
	/// </summary>
	public string Summary => "Нанести N урона объектам с тегом player: player damage <урон>.";

	/// <summary>
	/// Выполняет попытку нанести урон игроку.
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
		if ( args.Count != 1 )
		{
			return ConsoleCommandResult.failure( "Использование: player damage <урон>" );
		}

		// Invariant culture makes "2.5" parse the same on every locale. NumberStyles.Float also
		// accepts exponents, so "1e3" gives 1000.
		if ( !float.TryParse( args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var amount ) )
		{
			return ConsoleCommandResult.failure( "Урон должен быть числом." );
		}

		// Zero and negative values are rejected so the command can never heal.
		if ( amount <= 0f )
		{
			return ConsoleCommandResult.failure( "Урон должен быть больше нуля." );
		}

		if ( context.TaggedHealth is null )
		{
			return ConsoleCommandResult.failure( "Нанесение урона недоступно." );
		}

		// The tag is fixed to "player". A false return covers both a missing target and one that
		// is already dead.
		if ( !context.TaggedHealth.damageByTag( "player", amount ) )
		{
			return ConsoleCommandResult.failure( "Игрок с тегом player не найден или уже мёртв." );
		}

		return ConsoleCommandResult.success( $"Нанесено {amount} урона игроку." );
	}
}
