/*
 * Limits attacks to one per AttackInterval seconds. attack and attackList return early until the
 * timer passes the interval; otherwise they run the base AttackValid behaviour and restart the
 * timer. Single-target hits go to EventSystem.onEventCall as a WrappedMethod tagged WeaponHit,
 * whose Resume runs the base attack. Re-enabling the component restarts the timer, so the attacker
 * waits a full interval first.
 */
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Events;
using Sandbox.Main.Prefabs.Game.Mobs.Shared.BusinessLogic.Events;

namespace Sandbox.Main.Prefabs.Game.Mobs.Shared.BusinessLogic;

public class CooldownAttack : AttackValid
{
    [Property][DefaultValue(1f)] public float AttackInterval { get; set; } = 1f;

    protected TimeSince lastAttack = 0f;

    /// <summary>
    /// With the default of 1, CanAttack turns true one second after the last reset.
    /// </summary>
    public bool CanAttack => lastAttack >= AttackInterval;

    protected override void OnEnabled()
    {
        lastAttack = 0f;
    }

    public override void attack(GameObject objectAttack)
    {
        if (!CanAttack)
        {
            return;
        }

        permanentAttack(objectAttack);
        lastAttack = 0f;
    }

    public override void attackList(IEnumerable<GameObject> objectAttacks)
    {
        if (!CanAttack)
        {
            return;
        }

        permanentAttackList(objectAttacks);
        lastAttack = 0f;
    }

    [WeaponHit]
    protected void permanentAttack(GameObject objectAttack)
    {
        EventSystem.onEventCall(new WrappedMethod
        {
            Object = this,
            Attributes = [new WeaponHitAttribute()],
            Resume = () =>
            {
                base.attack(objectAttack);
            }
        }, objectAttack);
    }

    /// <summary>
    /// Unlike permanentAttack, this path calls the base directly and does not go through
    /// EventSystem.
    /// </summary>
    protected void permanentAttackList(IEnumerable<GameObject> objectAttacks)
    {
        base.attackList(objectAttacks);
    }
}
