using Sandbox.Main.Prefabs.Game.Mobs.Cocoon.BusinessLogic.Events;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Events;
using Sandbox;
using System;

namespace Sandbox.Main.Prefabs.Game.Mobs.Cocoon.Visual.Effects;

/// <summary>
/// Локальное покачивание кокона — вызывается извне при попадании игрока.
/// Подписывается на событие CocoonPlayerHit на корне кокона через
/// обычный EventSystem.subscribe / unsubscribe без Sandbox.Event.
/// Компонент независим от игровой логики.
/// </summary>
public sealed partial class CocoonHitBounceVisual : Component
{
    /// <summary>
    /// Высота подпрыгивания кокона вверх при попадании игрока, в единицах мира.
    /// </summary>
    [Property, Group( "Player Hit Jump" ), Title( "Высота подпрыгивания" )]
    public float JumpHeight { get; set; } = 12f;

    /// <summary>
    /// Длительность подъёма и падения подпрыгивания кокона, в секундах.
    /// </summary>
    [Property, Group( "Player Hit Jump" ), Title( "Длительность подъёма и падения" )]
    public float JumpDuration { get; set; } = 0.2f;

    /// <summary>
    /// Амплитуда отскока кокона после приземления при попадании игрока, в единицах мира.
    /// </summary>
    [Property, Group( "Player Hit Jump" ), Title( "Амплитуда отскока при приземлении" )]
    public float LandingBounceAmplitude { get; set; } = 5f;

    /// <summary>
    /// Частота отскока кокона после приземления при попадании игрока, в Гц.
    /// </summary>
    [Property, Group( "Player Hit Jump" ), Title( "Частота отскока при приземлении" )]
    public float LandingBounceFrequency { get; set; } = 14f;

    /// <summary>
    /// Скорость затухания отскока кокона после приземления при попадании игрока.
    /// </summary>
    [Property, Group( "Player Hit Jump" ), Title( "Затухание отскока при приземлении" )]
    public float LandingBounceDecay { get; set; } = 9f;

    /// <summary>
    /// Максимальный угол дополнительного покачивания во все стороны, в градусах.
    /// </summary>
    [Property, Group( "Damage Twitch" ), Title( "Амплитуда покачивания (градусы)" )]
    public float BounceAmplitude { get; set; } = 14f;

    /// <summary>
    /// Частота отскока покачивания кокона, в Гц.
    /// </summary>
    [Property, Group( "Damage Twitch" ), Title( "Частота отскока" )]
    public float BounceFrequency { get; set; } = 10f;

    /// <summary>
    /// Скорость затухания отскока покачивания кокона.
    /// </summary>
    [Property, Group( "Damage Twitch" ), Title( "Затухание отскока" )]
    public float BounceDecay { get; set; } = 8f;

    private GameObject cocoonRoot;
    private Vector3 baseLocalPosition;
    private Rotation baseLocalRotation;
    private TimeSince timeSinceJump;
    private TimeSince timeSinceRotationTwitch;
    private bool isJumping;
    private bool isRotationTwitching;

    /// <summary>
    /// Captures the rest pose once. The hop and twitch offsets are measured from these values, so
    /// they must be read before anything moves the cocoon.
    /// </summary>
    protected override void OnStart()
    {
        baseLocalPosition = LocalPosition;
        baseLocalRotation = LocalRotation;
        cocoonRoot = GameObject.Root;
    }

    /// <summary>
    /// Resolves the root here too, so subscribing never depends on OnStart having run first. It is
    /// also re-resolved if the old root was destroyed.
    /// </summary>
    protected override void OnEnabled()
    {
        if ( cocoonRoot is null || !cocoonRoot.IsValid() )
        {
            cocoonRoot = GameObject.Root;
        }

        EventSystem.subscribe<CocoonPlayerHitAttribute>( cocoonRoot, onPlayerHit );
    }

    /// <summary>
    /// Unsubscribes with the same root and handler that were used to subscribe. If the root is
    /// already gone, there is nothing left to detach from.
    /// </summary>
    protected override void OnDisabled()
    {
        if ( cocoonRoot is null || !cocoonRoot.IsValid() )
        {
            return;
        }

        EventSystem.unsubscribe<CocoonPlayerHitAttribute>( cocoonRoot, onPlayerHit );
    }

    protected override void OnUpdate()
    {
        applyJumpOffset();
        applyRotationTwitch();
    }

    /// <summary>
    /// Вызывается при получении урона — кратковременное покачивание.
    /// </summary>
    public void triggerRotationTwitch()
    {
        // Restarting from zero makes repeated damage restart the twitch at full amplitude instead
        // of stacking it.
        timeSinceRotationTwitch = 0;
        isRotationTwitching = true;
    }

    /// <summary>
    /// The event arguments are ignored; any hit just restarts the hop from the ground.
    /// </summary>
    private void onPlayerHit( object[] args )
    {
        triggerJumpHop();
    }

    private void triggerJumpHop()
    {
        timeSinceJump = 0;
        isJumping = true;
    }

    /// <summary>
    /// Lifts the cocoon above its rest position while the hop lasts, then puts it back exactly.
    /// </summary>
    private void applyJumpOffset()
    {
        if ( !isJumping )
        {
            return;
        }

        if ( timeSinceJump >= getJumpStopTime() )
        {
            isJumping = false;
            LocalPosition = baseLocalPosition;
            return;
        }

        LocalPosition = baseLocalPosition + Vector3.Up * getJumpOffset( timeSinceJump );
    }

    /// <summary>
    /// Tilts the cocoon from its rest rotation while the twitch lasts, then puts it back exactly.
    /// </summary>
    private void applyRotationTwitch()
    {
        if ( !isRotationTwitching )
        {
            return;
        }

        if ( timeSinceRotationTwitch >= getRotationTwitchStopTime() )
        {
            isRotationTwitching = false;
            LocalRotation = baseLocalRotation;
            return;
        }

        var angle = getRotationTwitchAngle( timeSinceRotationTwitch );
        LocalRotation = baseLocalRotation * Rotation.From( angle, 0f, angle );
    }

    /// <summary>
    /// The first JumpDuration seconds are a half-sine arch: with 12 units and 0.2 s, the peak is 12
    /// units at 0.1 s. After landing, the absolute sine keeps every bounce above the rest height.
    /// At 14 Hz that gives 28 humps per second under an exp(-9·t) envelope.
    /// </summary>
    private float getJumpOffset( float elapsed )
    {
        // A near-zero duration would divide by almost nothing, so the hop is skipped.
        if ( JumpDuration <= 0.001f )
        {
            return 0f;
        }

        if ( elapsed < JumpDuration )
        {
            return JumpHeight * MathF.Sin( (elapsed / JumpDuration) * MathF.PI );
        }

        var landingElapsed = elapsed - JumpDuration;
        var decay = MathF.Exp( -LandingBounceDecay * landingElapsed );
        var oscillation = MathF.Abs( MathF.Sin( landingElapsed * LandingBounceFrequency * MathF.PI * 2f ) );

        return LandingBounceAmplitude * oscillation * decay;
    }

    /// <summary>
    /// With the defaults this is 0.2 + 0.3 + 9 × 0.05 = 0.95 s. By then the landing envelope is
    /// about exp(-6.75), roughly 0.006 units on a 5-unit amplitude.
    /// </summary>
    private float getJumpStopTime()
    {
        if ( JumpHeight <= 0.01f && LandingBounceAmplitude <= 0.01f )
        {
            return 0f;
        }

        return JumpDuration + 0.3f + LandingBounceDecay * 0.05f;
    }

    /// <summary>
    /// Покачивание «во все стороны» — синусоида с экспоненциальным затуханием на время возмущения.
    /// </summary>
    private float getRotationTwitchAngle( float elapsed )
    {
        // This is a plain sine rather than an absolute one, so the tilt swings both ways.
        var decay = MathF.Exp( -BounceDecay * elapsed );
        var oscillation = MathF.Sin( elapsed * BounceFrequency * MathF.PI * 2f );
        return BounceAmplitude * oscillation * decay;
    }

    /// <summary>
    /// The defaults give 0.35 + 8 × 0.05 = 0.75 s, where exp(-6) leaves about 0.035° of the 14°
    /// amplitude. With no decay the sine would never fade, so that case, like zero amplitude, gives
    /// a stop time of zero.
    /// </summary>
    private float getRotationTwitchStopTime()
    {
        if ( BounceAmplitude <= 0.01f || BounceDecay <= 0.01f )
        {
            return 0f;
        }

        return 0.35f + BounceDecay * 0.05f;
    }
}
