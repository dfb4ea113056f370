/*
 * Read-only display data for one enemy upgrade choice: title, description, emoji and preview lines
 * for its next level.
 */
using System.Collections.Generic;

namespace Sandbox.Main.Prefabs.Game.GameState.BusinessLogic.Interfaces.InterfacesData;

public readonly struct EnemyUpgradeOption
{
	public string Title { get; init; }
	public string Description { get; init; }
	public string Emoji { get; init; }
	public IReadOnlyList<string> NextLevelPreview { get; init; }
}
