/*
 * When the cooldown allows, clones AcidPrefab disabled under this object, offsets it and turns it
 * toward the attack direction, then enables it so its Acid component starts from there. The spawn
 * is the Resume of a WrappedMethod passed to EventSystem.onEventCall, which runs it before
 * notifying this object's subscribers for the listed attributes.
 */
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Events;

namespace Sandbox.Main.Prefabs.Game.Mobs.Weapons
{
    public class FullAcidMouth : MeleeWeapon
    {
        [Property]
        public float PawOffset { get; set; } = 80f;

        [Property]
        public GameObject AcidPrefab {get;set;
        }

        public override void applyWeapon(Vector3 directionToAttack)
        {
            if (CanAttack)
            {
                spawnAcid(directionToAttack);
                // The cooldown resets even when the spawn bails out on a zero direction or a
                // missing prefab.
                resetCooldown();
            }
        }

        [Shared.BusinessLogic.Events.WeaponHit]
        void spawnAcid(Vector3 directionToAttack)
        {
            EventSystem.onEventCall(new WrappedMethod
            {
                Object = this,
                Attributes = [new Shared.BusinessLogic.Events.WeaponHitAttribute()],
                Resume = () =>
                {
                    var direction = directionToAttack;

                    if (direction.IsNearlyZero())
                    {
                        return;
                    }

                    var acidObject = createAcidObject();

                    if (acidObject == null)
                    {
                        return;
                    }

                    acidObject.Parent = GameObject;
                    // Direction (1, 0, 0) with PawOffset 80 places the acid 80 units along local
                    // x.
                    acidObject.LocalPosition = direction * PawOffset;
                    acidObject.LocalRotation = Rotation.LookAt(direction);

                    if (acidObject.Components.Get<Acid>(FindMode.EverythingInSelfAndDescendants) == null)
                    {
                        return;
                    }

                    // Enabled only after placement, since the clone was made disabled.
                    acidObject.Enabled = true;
                }
            }, directionToAttack);
        }

        GameObject createAcidObject()
        {
            if (AcidPrefab == null || !AcidPrefab.IsValid())
            {
                return null;
            }

            return AcidPrefab.Clone(new CloneConfig
            {
                StartEnabled = false
            });
        }
    }
}
