/*
 * Applies one hero upgrade, chosen by name, from the console. execute requires exactly one
 * argument and a hero progression, then finds the upgrade among debugGetUpgrades ignoring case. It
 * rejects an upgrade already at its maximum and records the current level. It then calls
 * debugApplyUpgrade and reads upgrade.Level again for the result. An unknown name gets a failure
 * built by buildNotFoundMessage.
 */
using System.Text;
using Sandbox.Main.Prefabs.Game.Console.BusinessLogic.Interfaces;
using Sandbox.Main.Prefabs.Game.Hero.BusinessLogic.Upgrades;

namespace Sandbox.Main.Prefabs.Game.Console.BusinessLogic.Commands.Handlers;

/// <summary>
/// Команда мгновенного применения улучшения героя по имени.
/// </summary>
public sealed class HeroUpgradeApplyCommand : IConsoleCommand
{
	/// <summary>
	/// Имя команды.
	/// </summary>
	public string Path => "hero upgrade";

	/// <summary>
	/// Краткое описание команды.
	/// </summary>
	public string Summary => "Мгновенно применить улучшение героя по имени.";

	/// <summary>
	/// Выполняет применение улучшения.
	/// </summary>
	/// <param name="context">
	/// Контекст выполнения команды.
	/// </param>
	/// <param name="args">
	/// Аргументы команды: имя улучшения.
	/// </param>
	/// <returns>
	/// Результат выполнения команды.
	/// </returns>
	public ConsoleCommandResult execute( IConsoleCommandContext context, IReadOnlyList<string> args )
	{
		// Zero arguments and two or more both fail here, so a name containing spaces can never be
		// given.
		if ( args.Count != 1 )
		{
			return ConsoleCommandResult.failure( "Использование: hero upgrade <имя>. Список: hero upgrade list" );
		}

		if ( context.HeroProgression is null )
		{
			return ConsoleCommandResult.failure( "Герой недоступен." );
		}

		var upgradeName = args[0];
		var upgrades = context.HeroProgression.debugGetUpgrades();
		// Ordinal, case-insensitive match: "SPEED" finds "Speed". The first match in list order
		// wins.
		var upgrade = upgrades.FirstOrDefault( candidate =>
			string.Equals( candidate.UpgradeName, upgradeName, StringComparison.OrdinalIgnoreCase ) );

		if ( upgrade is null )
		{
			return ConsoleCommandResult.failure( buildNotFoundMessage( upgradeName, upgrades ) );
		}

		if ( !upgrade.CanUpgrade )
		{
			return ConsoleCommandResult.failure(
				$"Улучшение \"{upgrade.UpgradeName}\" уже на максимуме ({upgrade.Level}/{upgrade.MaxLevel})." );
		}

		// Captured before applying, because the success message reads upgrade.Level again
		// afterwards.
		var previousLevel = upgrade.Level;

		// The name is passed exactly as the user typed it, not the matched upgrade.UpgradeName.
		if ( !context.HeroProgression.debugApplyUpgrade( upgradeName ) )
		{
			return ConsoleCommandResult.failure( $"Не удалось применить улучшение \"{upgrade.UpgradeName}\"." );
		}

		return ConsoleCommandResult.success(
			$"Улучшение героя \"{upgrade.UpgradeName}\": lvl {previousLevel} -> {upgrade.Level}/{upgrade.MaxLevel}." );
	}

	static string buildNotFoundMessage( string upgradeName, IReadOnlyList<IHeroUpgrade> upgrades )
	{
		var output = new StringBuilder();
		output.Append( $"Улучшение героя \"{upgradeName}\" не найдено." );
		output.AppendLine();
		output.Append( "Доступные имена: " );
		// Names are lower-cased as in the list command. An empty upgrade list leaves nothing after
		// the label.
		output.Append( string.Join( ", ", upgrades.Select( upgrade => upgrade.UpgradeName.ToLowerInvariant() ) ) );
		return output.ToString();
	}
}
