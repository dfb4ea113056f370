/*
 * Immutable pair of a stat label and its value text.
 */
namespace Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;

public readonly struct UpgradeStat
{
    public string Label { get; init; }
    public string Value { get; init; }
}
