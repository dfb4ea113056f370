using System.Text;
using Sandbox.Main.Prefabs.Game.Console.BusinessLogic.Interfaces;

namespace Sandbox.Main.Prefabs.Game.Console.BusinessLogic.Commands.Handlers;

/// <summary>
/// Команда вывода списка улучшений героя и их уровней.
/// </summary>
public sealed class HeroUpgradeListCommand : IConsoleCommand
{
	/// <summary>
	/// Имя команды.
	/// </summary>
	public string Path => "hero upgrade list";

	/// <summary>
	/// Краткое описание команды.
	/// </summary>
	public string Summary => "Показать все улучшения героя и их уровни.";

	/// <summary>
	/// Выводит список улучшений.
	/// </summary>
	/// <param name="context">
	/// Контекст выполнения команды.
	/// </param>
	/// <param name="args">
	/// Аргументы команды.
	/// </param>
	/// <returns>
	/// Список улучшений и их уровней.
	/// </returns>
	public ConsoleCommandResult execute( IConsoleCommandContext context, IReadOnlyList<string> args )
	{
		if ( args.Count > 0 )
		{
			return ConsoleCommandResult.failure( "Использование: hero upgrade list" );
		}

		if ( context.HeroProgression is null )
		{
			return ConsoleCommandResult.failure( "Герой недоступен." );
		}

		var upgrades = context.HeroProgression.debugGetUpgrades();
		// An empty list is reported as a failure rather than as a success with only the header.
		if ( upgrades.Count == 0 )
		{
			return ConsoleCommandResult.failure( "У героя нет улучшений." );
		}

		var output = new StringBuilder();
		output.AppendLine( "Улучшения героя:" );

		// Sorted by the original name, then printed lower-cased, the same form the apply command's
		// error message uses.
		foreach ( var upgrade in upgrades.OrderBy( candidate => candidate.UpgradeName ) )
		{
			output.Append( "  " );
			output.Append( upgrade.UpgradeName.ToLowerInvariant() );
			output.Append( " — lvl " );
			output.Append( upgrade.Level );
			output.Append( '/' );
			output.Append( upgrade.MaxLevel );
			// A level at its cap is marked so it is clear that applying it again will fail.
			if ( !upgrade.CanUpgrade )
			{
				output.Append( " (макс.)" );
			}

			output.AppendLine();
		}

		output.Append( "Применить: hero upgrade <имя>" );
		return ConsoleCommandResult.success( output.ToString().TrimEnd() );
	}
}
