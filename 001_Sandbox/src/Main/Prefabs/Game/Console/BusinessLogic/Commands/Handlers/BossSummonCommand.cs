/*
 * Forces a boss summon with no arguments. It rejects a missing summon service and an already
 * active boss, tops up the charge, then calls summon. BossSummonData is checked after each step,
 * so a failure at either step is reported rather than assumed.
 */
using Sandbox.Main.Prefabs.Game.Console.BusinessLogic.Interfaces;

namespace Sandbox.Main.Prefabs.Game.Console.BusinessLogic.Commands.Handlers;

/// <summary>
/// Команда <c>boss summon</c>: заполняет шкалу босса и вызывает его.
/// </summary>
public sealed class BossSummonCommand : IConsoleCommand
{
	public string Path => "boss summon";
	public string Summary => "Мгновенно вызвать босса.";

	public ConsoleCommandResult execute( IConsoleCommandContext context, System.Collections.Generic.IReadOnlyList<string> args )
	{
		if ( args.Count > 0 )
			return ConsoleCommandResult.failure( "Использование: boss summon" );

		if ( context.BossSummon == null || context.BossSummonData == null )
			return ConsoleCommandResult.failure( "Призыв босса недоступен." );

		if ( context.BossSummonData.IsBossActive )
			return ConsoleCommandResult.failure( "Босс уже вызван." );

		fillBossCharge( context );

		// CanSummon is checked after filling, because addCharge returns nothing that shows whether
		// the bar reached full.
		if ( !context.BossSummonData.CanSummon )
			return ConsoleCommandResult.failure( "Не удалось заполнить шкалу призыва босса." );

		context.BossSummon.summon();

		// IsBossActive is read again because summon() returns no result.
		if ( !context.BossSummonData.IsBossActive )
			return ConsoleCommandResult.failure( "Не удалось вызвать босса." );

		return ConsoleCommandResult.success( "Босс вызван." );
	}

	private static void fillBossCharge( IConsoleCommandContext context )
	{
		if ( context.BossSummonData.IsFull )
			return;

		// One large amount is added instead of working out how much charge remains.
		var hugeAmount = int.MaxValue / 2;
		context.BossSummon.addCharge( hugeAmount );
	}
}
