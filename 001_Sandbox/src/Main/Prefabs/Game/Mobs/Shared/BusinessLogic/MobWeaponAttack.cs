/*
 * Runs a melee weapon with an optional hit delay. The weapon comes from the MeleeWeapon property,
 * or else from the first MeleeWeapon on the object or its descendants at start.
 * performWeaponAttackWithWindup needs a weapon, a non-zero direction, weapon.CanAttack and no
 * pending windup. It fires the visual callback immediately, then either hits at once or stores the
 * direction and arms a timer. Each fixed update checks that timer and applies the stored hit once
 * it expires, clearing the pending state.
 */
using Sandbox.Main.Prefabs.Game.Mobs.Weapons;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;

namespace Sandbox.Main.Prefabs.Game.Mobs.Shared.BusinessLogic;

public class MobWeaponAttack : Component, IFixedUpdateSubscriber
{
    [Property] public MeleeWeapon? MeleeWeapon { get; set; }
    [Property][DefaultValue(0.15f)][Title("Attack Hit Delay")] public float AttackHitDelay { get; set; } = 0.15f;

    protected MeleeWeapon? weapon;

    private bool isAttackWindupActive;
    private Vector3 pendingHitDirection;
    private TimeUntil hitDelayTimer;

    protected override void OnStart()
    {
        if (MeleeWeapon is null)
        {
            weapon = GameObject.Components.Get<MeleeWeapon>(FindMode.EverythingInSelfAndDescendants);
        }
        else
        {
            weapon = MeleeWeapon;
        }
    }

    protected override void OnFixedUpdate()
    {
        updateAttackWindup();
    }

    protected void weaponHit(Vector3 direction)
    {
        if (weapon is null || !weapon.IsValid)
        {
            return;
        }

        weapon.applyWeapon(direction);
    }

    protected void performWeaponAttackWithWindup(Vector3 direction, Action registerVisualAttack)
    {
        // A direction shorter than 0.0001 is rejected before the visual callback, so no animation
        // plays without a hit.
        if (weapon is null || direction.IsNearlyZero(0.0001f) || !canStartWeaponAttack())
        {
            return;
        }

        registerVisualAttack();

        // A delay of zero or less hits in the same call and never sets up a windup.
        if (AttackHitDelay <= 0f)
        {
            weaponHit(direction);
            return;
        }

        pendingHitDirection = direction;
        isAttackWindupActive = true;
        // With the default 0.15, the hit lands on the first fixed update at least 0.15 seconds
        // later.
        hitDelayTimer = AttackHitDelay;
    }

    protected bool canStartWeaponAttack()
    {
        // A pending windup blocks new attacks, so only one stored hit exists at a time.
        return weapon is not null && weapon.CanAttack && !isAttackWindupActive;
    }

    private void updateAttackWindup()
    {
        if (!isAttackWindupActive)
        {
            return;
        }

        // The TimeUntil reads true only once the delay has passed; until then the hit stays
        // pending.
        if (!hitDelayTimer)
        {
            return;
        }

        // The flag is cleared before the hit, so the stored direction is used only once.
        isAttackWindupActive = false;
        weaponHit(pendingHitDirection);
    }
}
