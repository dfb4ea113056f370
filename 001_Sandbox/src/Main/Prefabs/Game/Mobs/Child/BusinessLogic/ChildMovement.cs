/*
 * Moves the child mob along Direction at Speed while it is at least 90 from its target, and stops
 * planar movement once it is closer.
 */
using Sandbox.Main.Prefabs.Game.Mobs.Shared.BusinessLogic;

namespace Sandbox.Main.Prefabs.Game.Mobs.Child.BusinessLogic;

public class ChildMovement : MobMovement
{
	protected override void move()
	{
		if ( DistanceToTarget >= 90 )
		{
			setPlanarVelocity( Direction * Speed );
		}
		else
		{
			stopPlanarMovement();
		}
	}
}
