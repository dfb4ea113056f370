/*
 * Builds a multi-line listing of enemy upgrades sorted by name. Each line holds the lowercased
 * name, level/max and a max mark, and a usage hint ends the list. The path shares its prefix with
 * "enemy upgrade", but the registry tries longer paths first, so "enemy upgrade list" reaches this
 * command.
 */
using System.Linq;
using System.Text;
using Sandbox.Main.Prefabs.Game.Console.BusinessLogic.Interfaces;
using Sandbox.Main.Prefabs.Game.GameState.BusinessLogic.Upgrades;

namespace Sandbox.Main.Prefabs.Game.Console.BusinessLogic.Commands.Handlers;

/// <summary>
/// Команда <c>enemy upgrade list</c>: печатает список улучшений врага и их уровни.
/// </summary>
public sealed class EnemyUpgradeListCommand : IConsoleCommand
{
	public string Path => "enemy upgrade list";
	public string Summary => "Показать все улучшения врага и их уровни.";

	public ConsoleCommandResult execute( IConsoleCommandContext context, System.Collections.Generic.IReadOnlyList<string> args )
	{
		if ( args.Count > 0 )
			return ConsoleCommandResult.failure( "Использование: enemy upgrade list" );

		if ( context.EnemyState == null )
			return ConsoleCommandResult.failure( "Состояние врага недоступно." );

		var upgrades = context.EnemyState.debugGetUpgrades();
		// An empty list is reported as a failure rather than as a bare header.
		if ( upgrades.Count == 0 )
			return ConsoleCommandResult.failure( "У врага нет улучшений." );

		var builder = new StringBuilder();
		builder.AppendLine( "Улучшения врага:" );
		// OrderBy uses the default culture-sensitive comparer on the original-case names, so the
		// order can differ from a plain sort of the lowercased text.
		foreach ( var upgrade in upgrades.OrderBy( candidate => candidate.UpgradeName ) )
		{
			builder.Append( "  " );
			builder.Append( upgrade.UpgradeName.ToLowerInvariant() );
			builder.Append( " — lvl " );
			builder.Append( upgrade.Level );
			builder.Append( '/' );
			builder.Append( upgrade.MaxLevel );
			// A maxed line reads, for example, "  armor — lvl 5/5 (макс.)".
			if ( !upgrade.CanUpgrade )
				builder.Append( " (макс.)" );
			builder.AppendLine();
		}
		builder.Append( "Применить: enemy upgrade <имя>" );

		return ConsoleCommandResult.success( builder.ToString().TrimEnd() );
	}
}
