/*
 * Cooldown weapon base whose subclasses act on a given attack direction.
 */
namespace Sandbox.Main.Prefabs.Game.Mobs.Weapons
{
    public abstract class MeleeWeapon : Shared.BusinessLogic.CooldownWeaponAttack
    {
        public abstract void applyWeapon(Vector3 directionToAttack);
    }
}
