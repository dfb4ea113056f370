/*
 * When the cooldown allows, clones SlashPrefab disabled under this object, pushes it out along the
 * attack direction and scales it by slashScale. It then gives the clone's Slash component this
 * weapon through setup and enables the clone. The spawn is the Resume of a WrappedMethod handed to
 * EventSystem.onEventCall, so it runs before this object's subscribers are notified of the hit.
 */
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Events;
using Sandbox.Main.Prefabs.Game.Mobs.Hodun.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Mobs.Shared.BusinessLogic;

namespace Sandbox.Main.Prefabs.Game.Mobs.Weapons
{
    public class SlashAttack : MeleeWeapon
    {
        [Property]
        public float PawOffset { get; set; } = 80f;

        [Property]
        public GameObject SlashPrefab {get;set;
        }

        /// <summary>
        /// The product of every accepted multiplier, starting at 1.
        /// </summary>
        float slashScale = 1f;

        protected override void OnStart()
        {
        }

        public override void applyWeapon(Vector3 directionToAttack)
        {
            if (CanAttack)
            {
                spawnSlash(directionToAttack);
                resetCooldown();
            }
        }

        public void multiplySlashScale(float multiplier)
        {
            // Zero or negative multipliers are ignored, so the scale stays positive; 1.5 followed
            // by 2 gives 3.
            if (multiplier <= 0f)
            {
                return;
            }

            slashScale *= multiplier;
        }

        [Shared.BusinessLogic.Events.WeaponHit]
        void spawnSlash(Vector3 directionToAttack)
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

                    var pawObject = createPawObject();

                    if (pawObject == null)
                    {
                        return;
                    }

                    pawObject.Parent = GameObject;
                    // The scale grows the distance too: PawOffset 80 at scale 3 puts the slash 240
                    // units out.
                    pawObject.LocalPosition = direction * PawOffset * slashScale;
                    pawObject.LocalRotation = Rotation.LookAt(direction);
                    // Multiplies the prefab's own scale rather than replacing it.
                    pawObject.LocalScale *= slashScale;

                    Slash slash = pawObject.Components.Get<Slash>(FindMode.EverythingInSelfAndDescendants);

                    if (slash == null)
                    {
                        return;
                    }

                    // Set up before enabling, so the Slash already has its weapon when it starts.
                    slash.setup(this);
                    pawObject.Enabled = true;
                }
            }, directionToAttack);
        }

        GameObject createPawObject()
        {
            if (SlashPrefab == null || !SlashPrefab.IsValid())
            {
                return null;
            }

            return SlashPrefab.Clone(new CloneConfig
            {
                StartEnabled = false
            });
        }
    }
}
