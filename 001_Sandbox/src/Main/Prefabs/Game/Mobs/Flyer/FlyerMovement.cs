/*
 * Moves a flying mob in two states, chosen in move from the shared state field. In Hover it steers
 * toward a bobbing slot above the player and off to one side. Once it is within HoverArriveRadius
 * of that slot and DashCooldown has passed, startDash fixes two end points on opposite sides of
 * the player. Dash then follows a parabola between them that dips to the player's height at its
 * middle. After the dash the mob returns to Hover. All motion is applied as velocity through
 * setVelocity, and the dash fields are written only by startDash and read on each Dash frame.
 */
using System;
using Sandbox;
using Sandbox.Main.Prefabs.Game.Mobs.Shared.BusinessLogic;

namespace Sandbox.Main.Prefabs.Game.Mobs.Flyer;

public partial class FlyerMovement : MobMovement
{
	/// <summary>
	/// Height above the player's z for the hover slot and both dash end points.
	/// </summary>
	[Property, DefaultValue(180f)]
	public float FlyHeight { get; set; } = 180f;

	[Property, DefaultValue(2.5f)]
	public float DashMultiplierSpeed { get; set; } = 2.5f;

	[Property, DefaultValue(2.5f)]
	public float DashCooldown { get; set; } = 2.5f;

	/// <summary>
	/// Horizontal distance from the player to the hover slot and to each dash end point, so each
	/// dash covers twice this along its chord.
	/// </summary>
	[Property, DefaultValue(200f)]
	public float DashStartDistance { get; set; } = 200f;

	[Property, DefaultValue(18f)]
	public float HoverBobAmplitude { get; set; } = 18f;

	[Property, DefaultValue(1.8f)]
	public float HoverBobFrequency { get; set; } = 1.8f;

	[Property, DefaultValue(35f)]
	public float HoverArriveRadius { get; set; } = 35f;

	protected override void move()
	{
		if (player is null || !player.IsValid())
		{
			stopMovement();
			return;
		}

		switch (state)
		{
			case FlyerMoveState.Hover:
				hover();
				break;

			case FlyerMoveState.Dash:
				dash();
				break;
		}
	}

	private void hover()
	{
		var hoverPosition = getHoverPosition();
		// The dash starts only from the hover slot and after the cooldown since the last dash.
		if ((hoverPosition - LocalPosition).Length <= HoverArriveRadius && lastDash >= DashCooldown)
		{
			startDash();
			return;
		}

		moveToward(hoverPosition, Speed);
	}

	private void dash()
	{
		var deltaTime = Time.Delta;
		if (deltaTime <= 0f)
			return;

		// Progress grows by the distance covered divided by the arc length, so speed along the
		// curve stays even. With Speed 100, multiplier 2.5, a 0.016 s frame and a 500-unit arc,
		// each frame adds 4/500 = 0.008.
		var progressDelta = DashMultiplierSpeed * Speed * deltaTime / dashArcLength;
		dashProgress = MathF.Min(dashProgress + progressDelta, 1f);

		var dashWorldPosition = getParabolaPosition(dashProgress);

		// The velocity is chosen so this frame lands on the sampled curve point.
		setVelocity((dashWorldPosition - LocalPosition) / deltaTime);

		if (dashProgress >= 1f)
		{
			state = FlyerMoveState.Hover;
			// The cooldown restarts at the end of the dash, so the wait is measured from when the
			// mob is back in Hover.
			lastDash = 0f;
		}
	}

	private void startDash()
	{
		var playerWorldPosition = player.WorldPosition;
		var direction = LocalPosition - playerWorldPosition;
		// Flattened so the dash crosses the player horizontally on the mob's current side.
		direction.z = 0f;

		if (direction.IsNearlyZero())
			direction = Vector3.Right;

		var side = direction.Normal;
		var flyZ = playerWorldPosition.z + FlyHeight;
		dashStart = new Vector3(
			playerWorldPosition.x + side.x * DashStartDistance,
			playerWorldPosition.y + side.y * DashStartDistance,
			flyZ
		);
		dashEnd = new Vector3(
			playerWorldPosition.x - side.x * DashStartDistance,
			playerWorldPosition.y - side.y * DashStartDistance,
			flyZ
		);
		dashPlayerZ = playerWorldPosition.z;
		dashFlyZ = flyZ;
		dashProgress = 0f;
		dashArcLength = measureArcLength();
		state = FlyerMoveState.Dash;
		lastDash = 0f;
	}

	private Vector3 getParabolaPosition(float progress)
	{
		var x = dashStart.x + (dashEnd.x - dashStart.x) * progress;
		var y = dashStart.y + (dashEnd.y - dashStart.y) * progress;

		// 4p(1-p) is 0 at both ends and 1 at p = 0.5, so z runs from dashFlyZ down to the player's
		// z and back up.
		var zArc = (dashPlayerZ - dashFlyZ) * 4f * progress * (1f - progress);
		var z = dashFlyZ + zArc;

		return new Vector3(x, y, z);
	}

	private float measureArcLength()
	{
		var length = 0f;
		var previousPoint = getParabolaPosition(0f);
		// Approximates the curve with 24 straight segments. The floor of 1 keeps dash() from
		// dividing by zero.
		const int arcPointCount = 24;
		for (int index = 1; index <= arcPointCount; index++)
		{
			var progress = index / (float)arcPointCount;
			var currentPoint = getParabolaPosition(progress);
			length += (currentPoint - previousPoint).Length;
			previousPoint = currentPoint;
		}

		return MathF.Max(length, 1f);
	}

	private void moveToward(Vector3 target, float speed)
	{
		var direction = target - LocalPosition;
		// Stops within 1 unit instead of normalizing a near-zero vector.
		if (direction.Length < 1f)
		{
			stopMovement();
			return;
		}

		setVelocity(direction.Normal * speed);
	}

	private Vector3 getHoverSlot()
	{
		var playerWorldPosition = player.WorldPosition;
		var direction = LocalPosition - playerWorldPosition;
		direction.z = 0f;

		if (direction.IsNearlyZero())
			direction = Vector3.Right;

		// The slot lies on the mob's current side, which is also where startDash places dashStart.
		var normalized = direction.Normal * DashStartDistance;
		return new Vector3(
			playerWorldPosition.x + normalized.x,
			playerWorldPosition.y + normalized.y,
			playerWorldPosition.z + FlyHeight
		);
	}

	private Vector3 getHoverPosition()
	{
		var slot = getHoverSlot();
		// Vertical bob uses the full amplitude and x/y only a quarter, each at a different rate.
		// With amplitude 18 that is ±18 up and down and ±4.5 sideways.
		var bobZ = MathF.Sin(Time.Now * HoverBobFrequency) * HoverBobAmplitude;
		var bobX = MathF.Cos(Time.Now * HoverBobFrequency * 0.7f) * HoverBobAmplitude * 0.25f;
		var bobY = MathF.Sin(Time.Now * HoverBobFrequency * 0.55f) * HoverBobAmplitude * 0.25f;

		return new Vector3(slot.x + bobX, slot.y + bobY, slot.z + bobZ);
	}

	private enum FlyerMoveState
	{
		Hover,
		Dash
	}

	private FlyerMoveState state = FlyerMoveState.Hover;
	private Vector3 dashStart;
	private Vector3 dashEnd;
	private float dashPlayerZ;
	private float dashFlyZ;
	private float dashProgress;
	/// <summary>
	/// Starts at 1 so no division by zero can happen before the first dash measures a real length.
	/// </summary>
	private float dashArcLength = 1f;
	private TimeSince lastDash;
}
