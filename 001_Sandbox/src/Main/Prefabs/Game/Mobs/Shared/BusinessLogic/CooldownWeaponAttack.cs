/*
 * Drops the inherited cooldown gate: both attack paths run every time and leave the timer alone,
 * so only resetCooldown restarts it.
 */
namespace Sandbox.Main.Prefabs.Game.Mobs.Shared.BusinessLogic;

public class CooldownWeaponAttack : CooldownAttack
{
    public override void attack(GameObject objectAttack)
    {
        permanentAttack(objectAttack);
    }

    public override void attackList(IEnumerable<GameObject> objectAttacks)
    {
        permanentAttackList(objectAttacks);
    }

    public void resetCooldown()
    {
        lastAttack = 0f;
    }
}
