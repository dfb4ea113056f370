/*
 * Immutable, init-only description of an acquired upgrade: display texts, current and maximum
 * level, and a read-only list of stat lines.
 */
using System.Collections.Generic;

namespace Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Interfaces.InterfacesData;

public readonly struct AcquiredUpgradeInfo
{
    public string Title { get; init; }
    public string Description { get; init; }
    public string Emoji { get; init; }
    public int Level { get; init; }
    public int MaxLevel { get; init; }
    public IReadOnlyList<string> Stats { get; init; }
}
