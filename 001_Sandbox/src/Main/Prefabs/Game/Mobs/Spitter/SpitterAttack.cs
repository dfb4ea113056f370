/*
 * Each fixed update, unless gameplay is paused, fires the inherited weaponHit toward one player if
 * that player is within AttackRange on the horizontal plane. The target is picked once at start,
 * so a player that appears later is never aimed at.
 */
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;

namespace Sandbox.Main.Prefabs.Game.Mobs.Spitter
{
    public class SpitterAttack : Shared.BusinessLogic.MobWeaponAttack
    {
        [Property]
        public float AttackRange { get; set; } = 5500f;

        /// <summary>
        /// The first object tagged "player" found at start. It stays null when none exists, and
        /// then attacking is skipped for good.
        /// </summary>
        GameObject player;

        protected override void OnStart()
        {
            base.OnStart();

            foreach (var playerObject in Scene.FindAllWithTag("player"))
            {
                player = playerObject;
                break;
            }
        }

        protected override void OnFixedUpdate()
        {
            if (GameplayPause.IsActive(Scene))
            {
                return;
            }

            tryAttack();
        }

        void tryAttack()
        {
            if (player == null || !player.IsValid())
            {
                return;
            }

            // Distance ignores height. A spitter at the origin and a player at (3000, 4000, 900)
            // gives 5000, which is inside the default 5500.
            if (DistanceToPlayer > AttackRange)
            {
                return;
            }

            weaponHit(DirectionToPlayer);
        }

        float DistanceToPlayer
        {
            get
            {
                var directionToPlayer = player.WorldPosition - WorldPosition;
                directionToPlayer.z = 0f;

                return directionToPlayer.Length;
            }
        }

        Vector3 DirectionToPlayer
        {
            get
            {
                var directionToPlayer = player.WorldPosition - WorldPosition;
                directionToPlayer.z = 0f;

                // A player straight above or below flattens to a zero vector, which is returned as
                // is instead of being normalized.
                if (directionToPlayer.IsNearlyZero())
                {
                    return Vector3.Zero;
                }

                return directionToPlayer.Normal;
            }
        }
    }
}
