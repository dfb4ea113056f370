/*
 * Walks horizontally toward its target at Speed and stops planar motion once it is closer than 100
 * units.
 */
using Sandbox;
using Sandbox.Main.Prefabs.Game.Mobs.Shared.BusinessLogic;

namespace Sandbox.Main.Prefabs.Game.Mobs.Hodun.BusinessLogic;

public class HodunMovement : MobMovement
{
	protected override void move()
	{
		var DISTANCE_TOO_CLOSE = 100f;

		if (DistanceToTarget >= DISTANCE_TOO_CLOSE)
			setPlanarVelocity(Direction * Speed);
		else
			stopPlanarMovement();
	}
}
