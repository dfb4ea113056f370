/*
 * Component holding the debug console's state: the edit buffer, a capped output log, the command
 * history, and references to the gameplay components that commands act on. OnStart creates the
 * history, loads saved entries and looks up each target once in the scene. submitCommand wraps
 * those references in a new ConsoleCommandContext and registry for each line, echoes the line and
 * its result to the output, and saves the history. Most input methods do nothing while the console
 * is closed. A static flag mirrors the open state for code without a reference to this component.
 */
using Sandbox.Main.Prefabs.Game.Bosses.Shared.BusinessLogic.Interfaces;
using Sandbox.Main.Prefabs.Game.Bosses.Shared.BusinessLogic.Interfaces.InterfacesData;
using Sandbox.Main.Prefabs.Game.Console.BusinessLogic.Commands;
using Sandbox.Main.Prefabs.Game.Console.BusinessLogic.Interfaces;
using Sandbox.Main.Prefabs.Game.Console.BusinessLogic.Interfaces.Commands;
using Sandbox.Main.Prefabs.Game.Console.BusinessLogic.Interfaces.InterfacesData;
using Sandbox.Main.Prefabs.Game.Crate.BusinessLogic.Interfaces.Commands;
using Sandbox.Main.Prefabs.Game.GameState.BusinessLogic.Interfaces;
using Sandbox.Main.Prefabs.Game.GameState.BusinessLogic.Interfaces.Commands;
using Sandbox.Main.Prefabs.Game.Hero.BusinessLogic.Interfaces.Commands;
using Sandbox.Main.Prefabs.Game.Match.Flow.BusinessLogic.Interfaces.Commands;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Interfaces.Commands;

namespace Sandbox.Main.Prefabs.Game.Console.BusinessLogic;

/// <summary>
/// Состояние отладочной консоли: буфер ввода, вывод, история и команды. ECS-логика.
/// </summary>
[Title("Debug Console State"), Category("Console")]
public sealed class DebugConsoleState : Component, IDebugConsoleData, IDebugConsoleInput
{
    /// <summary>
    /// Typed input clears the whole buffer on reaching this length, while pasted input stops once
    /// the buffer is full.
    /// </summary>
    [Property, Group("CONSOLE"), Title("Лимит символов"), DefaultValue(128)]
    public int MaxLength { get; set; } = 128;
    /// <summary>
    /// Read only in OnStart, so changing it later has no effect on the existing history.
    /// </summary>
    [Property, Group("CONSOLE"), Title("Размер истории команд"), Range(1, 64), DefaultValue(64)]
    public int HistoryCapacity { get; set; } = 64;
    /// <summary>
    /// Checked on every append, so lowering it trims the oldest lines at the next output.
    /// </summary>
    [Property, Group("CONSOLE"), Title("Лимит строк вывода"), Range(16, 512), DefaultValue(200)]
    public int OutputLineLimit { get; set; } = 200;
    protected override void OnStart()
    {
        // History is null until this runs, which is why the other methods reach it through
        // null-conditional calls.
        history = new ConsoleCommandHistory(HistoryCapacity);
        ConsoleCommandHistoryStore.load(history);
        gameWin = Scene.GetAllComponents<IGameWinCommands>().FirstOrDefault();
        // Takes the first player-tagged object that has the component on itself or an enabled
        // descendant; the field stays null if none does.
        heroProgression = Scene.FindAllWithTag("player")
            .Select(go => go.Components.Get<IHeroProgressionCommands>(FindMode.EnabledInSelfAndDescendants))
            .Where(commands => commands != null)
            .FirstOrDefault();
        heroMovement = Scene.FindAllWithTag("player")
            .Select(go => go.Components.Get<IHeroMovementCommands>(FindMode.EnabledInSelfAndDescendants))
            .Where(commands => commands != null)
            .FirstOrDefault();
        enemyState = Scene.GetAllComponents<IEnemyStateCommands>().FirstOrDefault();
        enemyPoints = Scene.GetAllComponents<IEnemyPoints>().FirstOrDefault();
        bossSummon = Scene.GetAllComponents<IBossSummonInput>().FirstOrDefault();
        // Null when the summon component does not also implement the data interface.
        bossSummonData = bossSummon as IBossSummonData;
        crateSpawn = Scene.GetAllComponents<ICrateSpawnCommands>().FirstOrDefault();
        taggedHealth = Scene.GetAllComponents<ITaggedHealthCommands>().FirstOrDefault();
    }

    /// <summary>
    /// Saves the history, and clears the static flag only if this instance was open, so destroying
    /// a closed console leaves the flag unchanged.
    /// </summary>
    protected override void OnDestroy()
    {
        ConsoleCommandHistoryStore.save(history);
        if (IsOpen)
        {
            IsGloballyOpen = false;
        }
    }

    public bool IsOpen { get; private set; }
    /// <summary>
    /// Static and shared by all instances; the most recent open or close call on any instance
    /// decides its value.
    /// </summary>
    public static bool IsGloballyOpen { get; private set; }
    public string Buffer => buffer;
    public IReadOnlyList<DebugConsoleLine> Lines => lines;

    public void open()
    {
        IsOpen = true;
        IsGloballyOpen = true;
        buffer = "";
        history?.resetBrowse();
    }

    public void close()
    {
        IsOpen = false;
        IsGloballyOpen = false;
        buffer = "";
        history?.resetBrowse();
    }

    /// <summary>
    /// Any edit ends history browsing, so the next step older starts again from the newest entry
    /// with the edited text saved as the draft.
    /// </summary>
    public void backspace()
    {
        if (buffer.Length == 0)
        {
            return;
        }
        history?.leaveBrowseMode();
        buffer = buffer[..^1];
    }

    /// <summary>
    /// Does nothing while closed or before OnStart, and keeps the buffer unchanged when there is no
    /// history to recall.
    /// </summary>
    public void browseHistoryOlder()
    {
        if (!IsOpen || history == null)
        {
            return;
        }
        if (history.tryBrowseOlder(buffer, out var recalled))
        {
            buffer = recalled;
        }
    }

    public void browseHistoryNewer()
    {
        if (!IsOpen || history == null)
        {
            return;
        }
        if (history.tryBrowseNewer(out var recalled))
        {
            buffer = recalled;
        }
    }

    public void appendChar(char ch)
    {
        if (!IsOpen)
        {
            return;
        }
        history?.leaveBrowseMode();
        buffer += ch;
        // The check runs after appending, so reaching MaxLength wipes everything. For example,
        // with the default 128, the 128th character clears the buffer and logs an error.
        if (buffer.Length >= MaxLength)
        {
            appendOutput($"Достигнут лимит {MaxLength} символов — буфер очищен.", DebugConsoleLineKind.Error);
            buffer = "";
        }
    }

    public void pasteText(string text)
    {
        if (!IsOpen || string.IsNullOrEmpty(text))
        {
            return;
        }
        history?.leaveBrowseMode();
        foreach (var ch in text)
        {
            if (ch == '\r')
            {
                continue;
            }
            // Newlines and tabs become spaces and carriage returns are dropped, so CRLF text
            // yields one space per break. Uppercase ASCII letters are lowered, and anything
            // outside a-z, 0-9, slash and space is discarded.
            var mapped = ch == '\n' || ch == '\t' ? ' ' : ch;
            if (mapped is >= 'A' and <= 'Z')
            {
                mapped = char.ToLowerInvariant(mapped);
            }
            if (!isPasteCharAllowed(mapped))
            {
                continue;
            }
            // Unlike typing, paste keeps what fits. With 126 characters and a limit of 128, two
            // more are added and the error is logged only if another allowed character follows.
            if (buffer.Length >= MaxLength)
            {
                appendOutput($"Достигнут лимит {MaxLength} символов.", DebugConsoleLineKind.Error);
                break;
            }
            buffer += mapped;
        }
    }

    public void submitCommand()
    {
        if (!IsOpen)
        {
            return;
        }
        var raw = buffer;
        if (raw.Length == 0)
        {
            return;
        }
        // Pushed before execution, so failed commands are recalled too, and saved right away
        // rather than only when the component is destroyed.
        history?.push(raw);
        ConsoleCommandHistoryStore.save(history);

        appendOutput("> " + raw, DebugConsoleLineKind.Command);
        // A new registry and context are built for every command from the references found in
        // OnStart.
        var registry = new ConsoleCommandRegistry(new ConsoleCommandContext(
            gameWin,
            heroProgression,
            heroMovement,
            enemyState,
            enemyPoints,
            bossSummon,
            bossSummonData,
            crateSpawn,
            taggedHealth
        ));
        var result = registry.tryExecute(raw);
        appendResult(result);
        buffer = "";
        history?.resetBrowse();
    }

    private static bool isPasteCharAllowed(char ch)
    {
        return ch is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '/' or ' ';
    }

    private string buffer = "";
    private ConsoleCommandHistory history;
    private readonly List<DebugConsoleLine> lines = new();

    private IGameWinCommands gameWin;
    private IHeroProgressionCommands heroProgression;
    private IHeroMovementCommands heroMovement;
    private IEnemyStateCommands enemyState;
    private IEnemyPoints enemyPoints;
    private IBossSummonInput bossSummon;
    private IBossSummonData bossSummonData;
    private ICrateSpawnCommands crateSpawn;
    private ITaggedHealthCommands taggedHealth;

    /// <summary>
    /// Success maps to output and any other status to error. An empty message adds nothing, and
    /// each newline in the message starts a separate log line.
    /// </summary>
    private void appendResult(ConsoleCommandResult result)
    {
        var kind = result.Status == ConsoleCommandStatus.Success ? DebugConsoleLineKind.Output : DebugConsoleLineKind.Error;
        if (string.IsNullOrEmpty(result.Message))
        {
            return;
        }
        foreach (var line in result.Message.Split('\n'))
        {
            appendOutput(line, kind);
        }
    }

    /// <summary>
    /// Removing from the front keeps only the newest OutputLineLimit lines.
    /// </summary>
    private void appendOutput(string text, DebugConsoleLineKind kind)
    {
        lines.Add(new DebugConsoleLine { Text = text, Kind = kind });
        while (lines.Count > OutputLineLimit)
        {
            lines.RemoveAt(0);
        }
    }
}
