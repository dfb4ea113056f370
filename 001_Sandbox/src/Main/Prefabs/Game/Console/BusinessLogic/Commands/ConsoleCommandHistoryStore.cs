using System;

namespace Sandbox.Main.Prefabs.Game.Console.BusinessLogic.Commands;

/// <summary>
/// История введённых команд консоли; сохраняется в бинарном .cch на диске.
/// </summary>
public static class ConsoleCommandHistoryStore
{
    public const int MaxCapacity = 64;

    private const string SaveFile = "console_history.cch";
    private const string LegacySaveFile = "console_command_history.json";

    /// <summary>
    /// Загрузить историю с диска (если файл есть). Старый <c>.json</c> удаляется.
    /// </summary>
    public static void load( ConsoleCommandHistory history )
    {
        if ( history == null )
            return;

        try
        {
            // The legacy file is removed before the existence check, so it is also deleted when no
            // binary file exists yet.
            removeLegacyJson();

            if ( !FileSystem.Data.FileExists( SaveFile ) )
                return;

            // Any exception from reading, decoding or loading entries is swallowed by the catch
            // below.
            var raw = FileSystem.Data.ReadAllBytes( SaveFile );
            var commands = ConsoleCommandHistoryCodec.decode( raw.ToArray() );
            history.loadEntries( commands );
        }
        catch ( Exception )
        {
            // файл истории повреждён — начинаем с пустой истории
        }
    }

    /// <summary>
    /// Сохранить историю на диск. Игнорирует ошибки ввода-вывода.
    /// Создаёт бинарный файл и удаляет устаревший <c>.json</c>.
    /// </summary>
    public static void save( ConsoleCommandHistory history )
    {
        if ( history == null )
            return;

        try
        {
            var bytes = ConsoleCommandHistoryCodec.encode( history.exportEntries() );
            FileSystem.Data.WriteAllBytes( SaveFile, bytes );
            // The legacy file is deleted only after the binary write has returned, so a failed
            // write leaves it in place.
            removeLegacyJson();
        }
        catch ( Exception )
        {
            // сбой сохранения истории — не критично
        }
    }

    /// <summary>
    /// This has its own catch, so a failed delete does not abort the load or save that calls it.
    /// </summary>
    private static void removeLegacyJson()
    {
        try
        {
            if ( FileSystem.Data.FileExists( LegacySaveFile ) )
                FileSystem.Data.DeleteFile( LegacySaveFile );
        }
        catch ( Exception )
        {
            // не критично
        }
    }
}
