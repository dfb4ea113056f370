/*
 * Moves a mob on the horizontal plane toward the first GameObject tagged "player" found when
 * rigidbody movement starts. Each gameplay simulation step sets planar velocity to Direction times
 * Speed until the target is within 1 unit, then stops planar movement. Target, direction and
 * distance all ignore z. With no valid player, the target falls back to Vector3.Zero.
 */
namespace Sandbox.Main.Prefabs.Game.Mobs.Shared.BusinessLogic;

public class MobMovement : Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.RigidbodyMovement
{
    [Property][DefaultValue(100f)] public float Speed { get; set; } = 100f;

    protected GameObject? player;

    protected override void onRigidbodyMovementStart()
    {
        foreach (var player in Scene.FindAllWithTag("player"))
        {
            this.player = player;
            break;
        }
    }

    protected override void onGameplaySimulate()
    {
        move();
    }

    protected virtual void move()
    {
        // At Speed 100 and 5 units away, velocity is 100 toward the player; at 0.5 units away the
        // mob stops.
        if (DistanceToTarget >= 1f)
        {
            setPlanarVelocity(Direction * Speed);
            return;
        }

        stopPlanarMovement();
    }

    protected Vector3 Direction
    {
        get
        {
            var v = TargetPos - LocalPosition;
            v.z = 0;
            return v.Normal;
        }
    }

    protected float DistanceToTarget
    {
        get
        {
            var v = TargetPos - LocalPosition;
            v.z = 0;
            return v.Length;
        }
    }

    protected Vector3 TargetPos
    {
        get
        {
            if (player is null || !player.IsValid())
            {
                return Vector3.Zero;
            }

            var pos = player.WorldPosition;
            return new Vector3(pos.x, pos.y, 0f);
        }
    }
}
