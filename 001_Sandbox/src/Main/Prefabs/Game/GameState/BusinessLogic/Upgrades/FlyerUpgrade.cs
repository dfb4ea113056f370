/*
 * Reuses EnemyMobUpgrade unchanged, adding only the name, title, description and emoji shown for
 * the mob set in TargetMob.
 */
namespace Sandbox.Main.Prefabs.Game.GameState.BusinessLogic.Upgrades;

public sealed class FlyerUpgrade : EnemyMobUpgrade {
    public override string UpgradeName => "FlyerUpgrade";

    public override string Title => "Усиление: Летун";

    public override string Description => "У Летунов больше здоровья, урона и скорости атаки";

    public override string Emoji => "🦇";
}
