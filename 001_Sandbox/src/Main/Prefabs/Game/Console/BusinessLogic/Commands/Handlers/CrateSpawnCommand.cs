/*
 * Parses one distance argument and asks the context's crate spawner to place a crate that far from
 * the hero. Each rejection becomes a failure message: wrong argument count, unparsable or
 * non-positive distance, missing spawner, or a false return from spawnFromPlayer.
 */
using Sandbox.Main.Prefabs.Game.Console.BusinessLogic.Interfaces;
using System;

namespace Sandbox.Main.Prefabs.Game.Console.BusinessLogic.Commands.Handlers;

/// <summary>
/// Команда <c>crate spawn &lt;distance&gt;</c>: спавнит ящик на точке, отстоящей
/// на <c>distance</c> от героя.
/// </summary>
public sealed class CrateSpawnCommand : IConsoleCommand
{
    public string Path => "crate spawn";
    public string Summary => "Заспавнить ящик от героя на расстоянии N: crate spawn <расстояние>.";

    public ConsoleCommandResult execute( IConsoleCommandContext context, System.Collections.Generic.IReadOnlyList<string> args )
    {
        if ( args.Count != 1 )
            return ConsoleCommandResult.failure( "Использование: crate spawn <расстояние>" );

        // InvariantCulture makes "2.5" parse the same on every locale. "2,5" is rejected because
        // the Float style does not allow group separators, and an exponent form such as "1e1" is
        // accepted.
        if ( !float.TryParse( args[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var distance ) )
            return ConsoleCommandResult.failure( "Расстояние должно быть числом." );

        // Zero and negative values are refused here; "-3" parses but stops at this check.
        if ( distance <= 0f )
            return ConsoleCommandResult.failure( "Расстояние должно быть больше нуля." );

        if ( context.CrateSpawn == null )
            return ConsoleCommandResult.failure( "Спавн ящиков недоступен." );

        if ( !context.CrateSpawn.spawnFromPlayer( distance ) )
            return ConsoleCommandResult.failure( "Не удалось заспавнить ящик." );

        return ConsoleCommandResult.success( $"Ящик заспавнен на расстоянии {distance}." );
    }
}
