/*
 * Keeps readable animation state for a mob: dead, moving, planar velocity and an attack counter.
 * On start it finds a Rigidbody and Health under the root object and subscribes to onDied,
 * unsubscribing on destroy. Each fixed update copies the rigidbody velocity with z dropped and
 * sets moving from a speed threshold. Once dead, updates stop and the last values stay frozen.
 * Attack code calls the static tryRegisterAttack, which finds the nearest MobVisualState and
 * raises AttackSequence. A reader that keeps the last value it saw can treat any change as a new
 * attack.
 */
using Sandbox.Main.Prefabs.Game.Mobs.Shared.BusinessLogic.Interfaces.InterfacesData;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;

namespace Sandbox.Main.Prefabs.Game.Mobs.Shared.BusinessLogic;

public sealed class MobVisualState : Component, IMobVisualStateReader, IFixedUpdateSubscriber
{
    [Property][DefaultValue(5f)] public float MoveSpeedThreshold { get; set; } = 5f;

    private Rigidbody? rigidbody;
    private Health? health;
    private bool isDead;
    private bool isMoving;
    private Vector3 planarVelocity;
    private int attackSequence;

    protected override void OnStart()
    {
        var root = GameObject.Root;

        if (root is not null && root.IsValid())
        {
            rigidbody = root.Components.Get<Rigidbody>(FindMode.EverythingInSelfAndDescendants);
            health = root.Components.Get<Health>(FindMode.EverythingInSelfAndDescendants);
        }

        if (health is not null)
        {
            health.onDied += onHealthDied;
        }
    }

    protected override void OnDestroy()
    {
        if (health is not null)
        {
            health.onDied -= onHealthDied;
        }
    }

    protected override void OnFixedUpdate()
    {
        // Polling IsDead also catches a death that the onDied subscription did not report, such as
        // one before OnStart.
        if (health is not null && health.IsDead)
        {
            isDead = true;
        }

        if (isDead)
        {
            return;
        }

        updateMovementState();
    }

    public void registerAttack(Vector3 direction)
    {
        // Attacks after death are not counted, so AttackSequence stays fixed once the mob is dead.
        if (isDead)
        {
            return;
        }

        attackSequence++;
    }

    public static void tryRegisterAttack(GameObject? from, Vector3 direction)
    {
        if (from is null || !from.IsValid())
        {
            return;
        }

        findMobVisualState(from)?.registerAttack(direction);
    }

    private static MobVisualState? findMobVisualState(GameObject from)
    {
        // The component on the object or an ancestor is preferred; the search falls back to
        // anywhere under the root.
        var direct = from.Components.Get<MobVisualState>(FindMode.EverythingInSelfAndAncestors);

        if (direct is not null)
        {
            return direct;
        }

        return from.Root.Components.Get<MobVisualState>(FindMode.EverythingInSelfAndDescendants);
    }

    private void onHealthDied()
    {
        isDead = true;
    }

    private void updateMovementState()
    {
        if (rigidbody is null)
        {
            // Without a rigidbody the mob always reads as standing still.
            planarVelocity = Vector3.Zero;
            isMoving = false;
            return;
        }

        var velocity = rigidbody.Velocity;
        velocity.z = 0;
        planarVelocity = velocity;
        // Velocity (3, 4, -9) becomes (3, 4, 0) with length 5, which meets the default threshold
        // of 5, so the mob counts as moving.
        isMoving = velocity.Length >= MoveSpeedThreshold;
    }

    public bool IsDead => isDead;
    public bool IsMoving => isMoving;
    public Vector3 PlanarVelocity => planarVelocity;
    public int AttackSequence => attackSequence;
}
