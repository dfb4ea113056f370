/*
 * Base for physics-driven movers: each fixed tick it zeroes velocity while gameplay is paused,
 * otherwise it calls onGameplaySimulate, where subclasses steer through the protected set and stop
 * helpers. Those helpers set velocity directly only to snap a slow body to rest; otherwise they
 * apply a force that closes the gap to the wished velocity, scaled by MovementAcceleration, capped
 * at MaxAcceleration and multiplied by mass.
 */
namespace Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;

public abstract class RigidbodyMovement : Component, Component.IFixedUpdateSubscriber
{
    Rigidbody? rigidbody;

    [Property, DefaultValue(10f)]
    public float MovementAcceleration { get; set; } = 10f;

    [Property, DefaultValue(2000f)]
    public float MaxAcceleration { get; set; } = 2000f;

    [Property, DefaultValue(1f)]
    public float StopSnapSpeed { get; set; } = 1f;

    [RequireComponent]
    public Rigidbody Rigidbody
    {
        // Looked up once and cached on first access.
        get => rigidbody ??= Components.Get<Rigidbody>();
    }

    protected override void OnStart()
    {
        Rigidbody.CollisionUpdateEventsEnabled = true;
        Rigidbody.EnhancedCcd = true;
        onRigidbodyMovementStart();
    }

    protected override void OnFixedUpdate()
    {
        // Velocity is cleared on every paused tick, so bodies hold still rather than drift.
        if (GameplayPause.IsActive(Scene))
        {
            Rigidbody.Velocity = Vector3.Zero;
            return;
        }
        onGameplaySimulate();
    }

    protected virtual void onGameplaySimulate()
    {
    }

    protected virtual void onRigidbodyMovementStart()
    {
    }

    protected void setPlanarVelocity(Vector3 wishVelocity)
    {
        applyWishVelocity(wishVelocity.WithZ(0f), planarOnly: true);
    }

    protected void setVelocity(Vector3 wishVelocity)
    {
        applyWishVelocity(wishVelocity, planarOnly: false);
    }

    protected void stopPlanarMovement()
    {
        applyWishVelocity(Vector3.Zero, planarOnly: true);
    }

    protected void stopMovement()
    {
        applyWishVelocity(Vector3.Zero, planarOnly: false);
    }

    void applyWishVelocity(Vector3 wishVelocity, bool planarOnly)
    {
        Vector3 currentVelocity = planarOnly ? Rigidbody.Velocity.WithZ(0f) : Rigidbody.Velocity;

        if (wishVelocity.IsNearlyZero(0.0001f))
        {
            // Below StopSnapSpeed the body is snapped to rest instead of braked; planar mode keeps
            // its current Z velocity.
            if (currentVelocity.Length < StopSnapSpeed)
            {
                Rigidbody.Velocity = planarOnly
                    ? new Vector3(0f, 0f, Rigidbody.Velocity.z)
                    : Vector3.Zero;
                return;
            }

            Vector3 brakeAcceleration = clampAcceleration(-currentVelocity * MovementAcceleration);
            if (planarOnly)
                brakeAcceleration = brakeAcceleration.WithZ(0f);

            // Multiplying by mass makes the resulting acceleration independent of mass.
            Rigidbody.ApplyForce(brakeAcceleration * getMass());
            return;
        }

        Vector3 velocityDelta = wishVelocity - currentVelocity;
        // Example: wish 5, current 1 and MovementAcceleration 10 give acceleration 40, under the
        // 2000 cap.
        Vector3 acceleration = clampAcceleration(velocityDelta * MovementAcceleration);
        if (planarOnly)
            acceleration = acceleration.WithZ(0f);

        Rigidbody.ApplyForce(acceleration * getMass());
    }

    Vector3 clampAcceleration(Vector3 acceleration)
    {
        // A non-positive MaxAcceleration disables the cap.
        if (MaxAcceleration <= 0f)
            return acceleration;

        if (acceleration.Length > MaxAcceleration)
            return acceleration.Normal * MaxAcceleration;

        return acceleration;
    }

    float getMass()
    {
        float mass = Rigidbody.Mass;
        return mass > 0f ? mass : 1f;
    }
}
