/*
 * Flies acid in a vertical parabola from its spawn point to where the player stood at start, and
 * hits the first player-tagged collider it touches through the inherited attack. OnStart fixes the
 * path and its length. Each fixed update advances along the path at a constant arc speed by
 * setting the rigidbody velocity. destroy ends the flight on a hit, when Lifetime expires or when
 * no player exists.
 */
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;

namespace Sandbox.Main.Prefabs.Game.Mobs.Weapons
{
    public class Acid : Shared.BusinessLogic.Attack, Component.ITriggerListener
    {
        [RequireComponent]
        public Rigidbody Rigidbody { get; set; }

        [Property]
        public float Lifetime { get; set; } = 4f;

        [Property]
        public float Speed { get; set; } = 500f;

        [Property]
        public float ArcHeight { get; set; } = 200f;

        private GameObject player;
        private GameObject projectileRoot;
        private Vector3 startPosition;
        private Vector3 targetPosition;
        private float arcLength;
        private float progress;
        private bool isDestroyed;

        public void OnTriggerEnter(Collider other)
        {
            // Ignores contacts that arrive after destroy, whose actual removal is deferred.
            if (isDestroyed)
            {
                return;
            }

            // Walks up the parents of the touched object, so a hit on a child of the player still
            // counts.
            var playerObject = getPlayerFrom(other.GameObject, tag: "player");

            if (playerObject == null)
            {
                return;
            }

            attack(playerObject);
            destroy();
        }

        protected override void OnStart()
        {
            // Position stays free but rotation is locked and gravity is off, because motion comes
            // only from the velocity that move sets each step.
            Rigidbody.Locking = new PhysicsLock
            {
                X = false,
                Y = false,
                Z = false,
                Pitch = true,
                Yaw = true,
                Roll = true
            };
            Rigidbody.Gravity = false;

            // The parent, when valid, is treated as the projectile's root; otherwise the acid
            // object itself is.
            projectileRoot = GameObject.Parent.IsValid() ? GameObject.Parent : GameObject;
            startPosition = WorldPosition;

            findPlayer();

            if (player == null || !player.IsValid())
            {
                destroy();
                return;
            }

            targetPosition = player.WorldPosition;

            // World position is saved and restored around unparenting, so the root stays where it
            // spawned and no longer follows its former parent.
            var worldPosition = projectileRoot.WorldPosition;
            projectileRoot.Parent = null;
            projectileRoot.WorldPosition = worldPosition;

            arcLength = measureArcLength();
            progress = 0f;

            Invoke(Lifetime, destroy);
        }

        protected override void OnFixedUpdate()
        {
            if (GameplayPause.IsActive(Scene))
            {
                // Pause only freezes the body and keeps progress, so the arc resumes where it
                // stopped.
                Rigidbody.Velocity = 0f;
                return;
            }

            move();
        }

        protected virtual void move()
        {
            if (isDestroyed || progress >= 1f)
            {
                Rigidbody.Velocity = 0f;
                return;
            }

            var deltaTime = Time.Delta;

            if (deltaTime <= 0f)
            {
                return;
            }

            // Progress grows by arc distance. With Speed 500, arcLength 1000 and deltaTime 0.02 it
            // adds 0.01, so the whole arc takes about 2 seconds.
            var progressDelta = Speed * deltaTime / arcLength;
            progress = MathF.Min(progress + progressDelta, 1f);

            var nextPosition = getParabolaPosition(progress);
            // Velocity that reaches the next arc point in one step, measured from the actual
            // current position.
            Rigidbody.Velocity = (nextPosition - WorldPosition) / deltaTime;
        }

        protected GameObject getPlayerFrom(GameObject obj, string tag)
        {
            while (obj != null && obj.IsValid())
            {
                if (obj.Tags.Has(tag))
                {
                    return obj;
                }

                obj = obj.Parent;
            }

            return null;
        }

        void findPlayer()
        {
            foreach (var playerObject in Scene.FindAllWithTag("player"))
            {
                player = playerObject;
                break;
            }
        }

        Vector3 getParabolaPosition(float t)
        {
            var x = startPosition.x + (targetPosition.x - startPosition.x) * t;
            var y = startPosition.y + (targetPosition.y - startPosition.y) * t;
            // Height adds 4·ArcHeight·t·(1−t), which is zero at both ends and equals ArcHeight at
            // t = 0.5 (4·200·0.25 = 200).
            var z = startPosition.z + (targetPosition.z - startPosition.z) * t + ArcHeight * 4f * t * (1f - t);

            return new Vector3(x, y, z);
        }

        float measureArcLength()
        {
            var previous = getParabolaPosition(0f);
            var length = 0f;
            const int segments = 24;

            for (var index = 1; index <= segments; index++)
            {
                var t = index / (float)segments;
                var next = getParabolaPosition(t);
                length += (next - previous).Length;
                previous = next;
            }

            // Sums 24 chords. The minimum of 1 keeps the progress step finite; a target at the
            // start with ArcHeight 200 still measures 400 (200 up, 200 down).
            return MathF.Max(length, 1f);
        }

        void destroy()
        {
            // Repeated calls from the trigger and the lifetime timer do nothing after the first.
            if (isDestroyed)
            {
                return;
            }

            isDestroyed = true;
            Rigidbody.Velocity = 0f;
            Rigidbody.MotionEnabled = false;

            // Removal is scheduled with zero delay rather than done inline; the validity check
            // covers a root that is already gone.
            Invoke(0f, () =>
            {
                if (!projectileRoot.IsValid())
                {
                    return;
                }

                projectileRoot.Destroy();
            });
        }
    }
}
