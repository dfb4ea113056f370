/*
 * Keeps a bounded list of submitted console lines, oldest first, and lets the caller step through
 * them with up and down the way a shell does. A browse index of -1 means not browsing. The first
 * step older saves the current input as a draft, and stepping newer past the newest entry gives
 * that draft back. Entries can be bulk-loaded and exported so the list can be saved between
 * sessions.
 */
namespace Sandbox.Main.Prefabs.Game.Console.BusinessLogic.Commands;

/// <summary>
/// История команд консоли с ограничением размера и навигацией как в shell (↑/↓).
/// </summary>
public sealed class ConsoleCommandHistory
{
    public ConsoleCommandHistory(int capacity)
    {
        // Clamped to at least 1 and at most the store's maximum, so a capacity of 0 becomes 1.
        maxEntries = (int)MathX.Clamp(capacity, 1, ConsoleCommandHistoryStore.MaxCapacity);
    }

    public void resetBrowse()
    {
        browseIndex = -1;
        draft = "";
    }

    public void loadEntries(IEnumerable<string> lines)
    {
        entries.Clear();
        if (lines == null)
        {
            resetBrowse();
            return;
        }
        foreach (var raw in lines)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }
            entries.Add(raw);
        }
        trimToCapacity();
        resetBrowse();
    }

    /// <summary>
    /// Returns the live list itself, which later pushes keep changing.
    /// </summary>
    public IReadOnlyList<string> exportEntries() => entries;

    public void push(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return;
        }
        // A line equal to the newest entry is skipped, so the same command submitted twice in a
        // row is stored once; repeats that are not adjacent are kept.
        if (entries.Count > 0 && entries[^1] == line)
        {
            return;
        }
        entries.Add(line);
        trimToCapacity();
    }

    public bool tryBrowseOlder(string currentBuffer, out string recalled)
    {
        recalled = currentBuffer;
        if (entries.Count == 0)
        {
            return false;
        }
        if (browseIndex < 0)
        {
            draft = currentBuffer;
            browseIndex = entries.Count - 1;
        }
        else if (browseIndex > 0)
        {
            browseIndex--;
        }
        recalled = entries[browseIndex];
        return true;
    }

    public bool tryBrowseNewer(out string recalled)
    {
        recalled = "";
        if (browseIndex < 0)
        {
            return false;
        }
        if (browseIndex < entries.Count - 1)
        {
            browseIndex++;
            recalled = entries[browseIndex];
            return true;
        }
        // Past the newest entry browsing ends and the draft returns. For example, with 3 entries
        // at index 2, one step newer gives back the text typed before browsing.
        browseIndex = -1;
        recalled = draft;
        return true;
    }

    /// <summary>
    /// Unlike resetBrowse this keeps the draft, though the next step older overwrites it with the
    /// current buffer.
    /// </summary>
    public void leaveBrowseMode()
    {
        browseIndex = -1;
    }

    private void trimToCapacity()
    {
        // Removes from the front, so the oldest entries are dropped first.
        while (entries.Count > maxEntries)
        {
            entries.RemoveAt(0);
        }
    }

    private readonly int maxEntries;
    private readonly List<string> entries = new();
    private int browseIndex = -1;
    private string draft = "";
}
