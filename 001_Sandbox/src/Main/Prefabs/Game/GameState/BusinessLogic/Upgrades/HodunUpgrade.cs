/*
 * Reuses EnemyMobUpgrade unchanged, adding only the name, title, description and emoji shown for
 * the mob set in TargetMob.
 */
namespace Sandbox.Main.Prefabs.Game.GameState.BusinessLogic.Upgrades;

public sealed class HodunUpgrade : EnemyMobUpgrade {
    public override string UpgradeName => "HodunUpgrade";

    public override string Title => "Усиление: Ходун";

    public override string Description => "У Ходунов больше здоровья, урона и скорости атаки";

    public override string Emoji => "🧟";
}
