/*
 * Applies one enemy upgrade, found by name among those returned by debugGetUpgrades, through
 * debugApplyUpgrade and reports the level change. Names match case-insensitively, so input that
 * the console has lowercased still finds mixed-case upgrade names. A miss lists every available
 * name instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Sandbox.Main.Prefabs.Game.Console.BusinessLogic.Interfaces;
using Sandbox.Main.Prefabs.Game.GameState.BusinessLogic.Upgrades;

namespace Sandbox.Main.Prefabs.Game.Console.BusinessLogic.Commands.Handlers;

/// <summary>
/// Команда <c>enemy upgrade &lt;name&gt;</c>: применяет улучшение врага по имени.
/// </summary>
public sealed class EnemyUpgradeApplyCommand : IConsoleCommand
{
	public string Path => "enemy upgrade";
	public string Summary => "Мгновенно применить улучшение врага по имени.";

	public ConsoleCommandResult execute( IConsoleCommandContext context, IReadOnlyList<string> args )
	{
		if ( args.Count != 1 )
			return ConsoleCommandResult.failure( "Использование: enemy upgrade <имя>. Список: enemy upgrade list" );

		if ( context.EnemyState == null )
			return ConsoleCommandResult.failure( "Состояние врага недоступно." );

		var upgradeName = args[0];
		var upgrades = context.EnemyState.debugGetUpgrades();
		// If two upgrades differ only by case, the first one in the list is chosen.
		var target = upgrades.FirstOrDefault( candidate => string.Equals( candidate.UpgradeName, upgradeName, StringComparison.OrdinalIgnoreCase ) );

		if ( target == null )
			return ConsoleCommandResult.failure( buildNotFoundMessage( upgradeName, upgrades ) );

		// A maxed upgrade fails before any apply call and shows its level, for example 5/5.
		if ( !target.CanUpgrade )
			return ConsoleCommandResult.failure( $"Улучшение \"{target.UpgradeName}\" уже на максимуме ({target.Level}/{target.MaxLevel})." );

		// The old level is saved before the apply call and target.Level is read again afterwards.
		// The message shows, for example, "lvl 2 -> 3/5" only if target reflects the change made
		// by debugApplyUpgrade.
		var oldLevel = target.Level;
		if ( !context.EnemyState.debugApplyUpgrade( upgradeName ) )
			return ConsoleCommandResult.failure( $"Не удалось применить улучшение \"{target.UpgradeName}\"." );

		return ConsoleCommandResult.success( $"Улучшение врага \"{target.UpgradeName}\": lvl {oldLevel} -> {target.Level}/{target.MaxLevel}." );
	}

	private static string buildNotFoundMessage( string upgradeName, IReadOnlyList<IEnemyUpgrade> upgrades )
	{
		var builder = new StringBuilder();
		builder.Append( $"Улучшение врага \"{upgradeName}\" не найдено." );
		builder.AppendLine();
		builder.Append( "Доступные имена: " );
		// Names are shown in lowercase, the form the console tokenizer produces from typed input.
		builder.Append( string.Join( ", ", upgrades.Select( upgrade => upgrade.UpgradeName.ToLowerInvariant() ) ) );
		return builder.ToString();
	}
}
