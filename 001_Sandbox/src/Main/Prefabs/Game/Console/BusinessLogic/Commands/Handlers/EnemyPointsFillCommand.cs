/*
 * Fills the enemy points bar through a debug hook on the enemy state and takes no arguments. A
 * false return from debugFillPointsBar is the only path to the "already full" message.
 */
using Sandbox.Main.Prefabs.Game.Console.BusinessLogic.Interfaces;

namespace Sandbox.Main.Prefabs.Game.Console.BusinessLogic.Commands.Handlers;

/// <summary>
/// Команда <c>enemy points fill</c>: заполняет шкалу очков врага до максимума.
/// </summary>
public sealed class EnemyPointsFillCommand : IConsoleCommand
{
	public string Path => "enemy points fill";
	public string Summary => "Мгновенно заполнить шкалу очков врага.";

	public ConsoleCommandResult execute( IConsoleCommandContext context, System.Collections.Generic.IReadOnlyList<string> args )
	{
		if ( args.Count > 0 )
			return ConsoleCommandResult.failure( "Использование: enemy points fill" );

		if ( context.EnemyState == null )
			return ConsoleCommandResult.failure( "Состояние врага недоступно." );

		if ( !context.EnemyState.debugFillPointsBar() )
			return ConsoleCommandResult.failure( "Шкала очков врага уже заполнена." );

		return ConsoleCommandResult.success( "Шкала очков врага заполнена." );
	}
}
