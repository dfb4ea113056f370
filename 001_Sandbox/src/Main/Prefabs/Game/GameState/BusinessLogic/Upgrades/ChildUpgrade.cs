namespace Sandbox.Main.Prefabs.Game.GameState.BusinessLogic.Upgrades;

/// <summary>
/// Усиление Дитя: +здоровье, +скорость атаки (меньше задержка), +урон.
/// </summary>
public sealed class ChildUpgrade : EnemyMobUpgrade
{
    /// <summary>
    /// All stats and effects come from EnemyMobUpgrade; this class only supplies the card text.
    /// </summary>
    public override string UpgradeName => "ChildUpgrade";
    public override string Title => "Усиление: Дитя";
    public override string Description => "У Дитя больше здоровья, урона и скорости атаки";
    public override string Emoji => "👶";
}
