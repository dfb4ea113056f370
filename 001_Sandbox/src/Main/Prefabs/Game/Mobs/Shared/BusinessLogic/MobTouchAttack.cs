/*
 * Damages the player by contact. The first enabled trigger BoxCollider on the object or its
 * descendants is looked up lazily and cached. A collider entering the trigger is attacked at once.
 * While gameplay is not paused, each fixed update also attacks every collider still touching the
 * trigger. A player who stays inside is therefore hit again each time the inherited cooldown
 * allows.
 */
using Sandbox;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;

namespace Sandbox.Main.Prefabs.Game.Mobs.Shared.BusinessLogic;

public class MobTouchAttack : CooldownAttack, Component.ITriggerListener, IFixedUpdateSubscriber
{
    private BoxCollider? boxCollider;

    /// <summary>
    /// Because of ??=, a null result is not cached and the search runs again on every access until
    /// a trigger exists.
    /// </summary>
    [RequireComponent] public BoxCollider? BoxColliderTrigger => boxCollider ??= findAttackTrigger();

    public void OnTriggerEnter(Collider other)
    {
        tryAttack(other);
    }

    protected override void OnStart()
    {
        if (BoxColliderTrigger is null)
        {
            Log.Warning($"[MobTouchAttack] {GameObject.Name}: no trigger BoxCollider found, touch attack disabled");
        }
    }

    protected override void OnFixedUpdate()
    {
        if (GameplayPause.IsActive(Scene))
        {
            return;
        }

        if (BoxColliderTrigger is null)
        {
            return;
        }

        foreach (var pair in BoxColliderTrigger.Touching)
        {
            // Each touching collider calls attack, but the shared cooldown lets at most one hit
            // through per interval.
            tryAttack(pair);
        }
    }

    private void tryAttack(Collider other)
    {
        // Colliders that getPlayerFrom does not resolve to a "player" object are ignored.
        var player = getPlayerFrom(other.GameObject, "player");

        if (player is null)
        {
            return;
        }

        attack(player);
    }

    private BoxCollider? findAttackTrigger()
    {
        // Only enabled colliders count, so a trigger disabled at lookup time is never chosen.
        foreach (var box in Components.GetAll<BoxCollider>(FindMode.EnabledInSelfAndDescendants))
        {
            if (box.IsTrigger)
            {
                return box;
            }
        }

        return null;
    }
}
