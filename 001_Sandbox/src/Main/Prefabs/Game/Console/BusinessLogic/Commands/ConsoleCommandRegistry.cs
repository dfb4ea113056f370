using System;
using System.Collections.Generic;
using System.Linq;
using Sandbox.Main.Prefabs.Game.Console.BusinessLogic.Commands.Handlers;
using Sandbox.Main.Prefabs.Game.Console.BusinessLogic.Interfaces;

namespace Sandbox.Main.Prefabs.Game.Console.BusinessLogic.Commands;

/// <summary>
/// Реестр консольных команд: разбор строки, маршрутизация, формирование результата.
/// Чистая логика без зависимости от UI/рендера; тестируется в изоляции.
/// </summary>
public sealed class ConsoleCommandRegistry
{
	private readonly IConsoleCommandContext context;
	private readonly List<IConsoleCommand> commands = new();

	public ConsoleCommandRegistry( IConsoleCommandContext context )
	{
		this.context = context;
		registerDefaults();
	}

	/// <summary>
	/// Выполняет строку, возвращая результат (success / failure / unknown).
	/// Первое совпавшее по префиксу имя команды выигрывает: сначала более длинные пути.
	/// </summary>
	public ConsoleCommandResult tryExecute( string line )
	{
		var tokens = tokenize( line );
		if ( tokens.Count == 0 )
			return ConsoleCommandResult.failure( "Пустая команда." );

		// consumed is the number of path tokens matched; the remaining tokens are passed as
		// arguments.
		var resolved = resolve( tokens, out var consumed );
		if ( resolved == null )
			return ConsoleCommandResult.unknown( line );

		var args = tokens.GetRange( consumed, tokens.Count - consumed );
		return resolved.execute( context, args );
	}

	/// <summary>
	/// Зарегистрированные команды (для <c>help</c>).
	/// </summary>
	public IReadOnlyList<IConsoleCommand> listCommands() => commands;

	/// <summary>
	/// Регистрация всех стандартных команд. Добавьте новый класс команды в этот метод.
	/// </summary>
	private void registerDefaults()
	{
		register( new HelpCommand( this ) );
		register( new WinCommand() );
		register( new HeroPointsFillCommand() );
		register( new HeroWalkStopCommand() );
		register( new HeroWalkResumeCommand() );
		register( new HeroUpgradeListCommand() );
		register( new HeroUpgradeApplyCommand() );
		register( new EnemyPointsFillCommand() );
		register( new EnemyUpgradeListCommand() );
		register( new EnemyUpgradeApplyCommand() );
		register( new BossSummonCommand() );
		register( new CrateSpawnCommand() );
		register( new PlayerDamageCommand() );
	}

	private void register( IConsoleCommand command )
	{
		commands.Add( command );
		// Longest path first, so "enemy upgrade list" is tried before "enemy upgrade" and is not
		// read as that command with the argument "list". The sort is not stable, but two paths of
		// equal length can both match only if they are identical.
		commands.Sort( ( a, b ) => b.Path.Length.CompareTo( a.Path.Length ) );
	}

	private IConsoleCommand resolve( IReadOnlyList<string> tokens, out int consumed )
	{
		consumed = 0;

		foreach ( var command in commands )
		{
			// Path tokens are compared case-sensitively with lowercased input, so a Path
			// containing capitals never matches.
			var commandTokens = command.Path.Split( ' ', StringSplitOptions.RemoveEmptyEntries );
			if ( commandTokens.Length > tokens.Count )
				continue;

			var matches = true;
			for ( int i = 0; i < commandTokens.Length; i++ )
			{
				if ( commandTokens[i] != tokens[i] )
				{
					matches = false;
					break;
				}
			}

			if ( matches )
			{
				consumed = commandTokens.Length;
				return command;
			}
		}

		return null;
	}

	/// <summary>
	/// Разбивает строку на нормализованные токены: удаляет ведущий <c>/</c>,
	/// приводит к нижнему регистру и делит по пробелам/табуляции.
	/// </summary>
	private static List<string> tokenize( string line )
	{
		// "/Boss  Summon" and "boss summon" produce the same tokens.
		var normalized = line.Trim().ToLowerInvariant();
		if ( normalized.StartsWith( '/' ) )
			normalized = normalized[1..].TrimStart();

		if ( normalized.Length == 0 )
			return new List<string>();

		return normalized.Split( new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries ).ToList();
	}
}
