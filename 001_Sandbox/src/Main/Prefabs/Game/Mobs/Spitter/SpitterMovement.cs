/*
 * Moves along Direction at Speed while DistanceToTarget is at least 400, and otherwise stops
 * planar movement.
 */
namespace Sandbox.Main.Prefabs.Game.Mobs.Spitter
{
    public class SpitterMovement : Shared.BusinessLogic.MobMovement
    {
        protected override void move()
        {
            if (DistanceToTarget >= 400f)
            {
                setPlanarVelocity(Direction * Speed);
                return;
            }

            stopPlanarMovement();
        }
    }
}
