/*
 * Read-only display data for one upgrade choice: title, description, emoji and preview lines for
 * the next level.
 */
namespace Sandbox.Main.Prefabs.Game.Hero.BusinessLogic.Interfaces.InterfacesData;

public readonly struct HeroUpgradeOption
{
	public string Title { get; init; }
	public string Description { get; init; }
	public string Emoji { get; init; }
	public IReadOnlyList<string> NextLevelPreview { get; init; }
}
