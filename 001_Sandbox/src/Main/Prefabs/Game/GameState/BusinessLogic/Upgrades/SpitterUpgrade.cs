/*
 * Reuses EnemyMobUpgrade unchanged, adding only the name, title, description and emoji shown for
 * the mob set in TargetMob.
 */
namespace Sandbox.Main.Prefabs.Game.GameState.BusinessLogic.Upgrades;

public sealed class SpitterUpgrade : EnemyMobUpgrade {
    public override string UpgradeName => "SpitterUpgrade";

    public override string Title => "Усиление: Плевун";

    public override string Description => "У Плевунов больше здоровья, урона и скорости атаки";

    public override string Emoji => "🤢";
}
