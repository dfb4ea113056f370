/*
 * Runs a one-shot boss death animation when a DeathAttribute event fires on the boss's root
 * object. On that event it freezes the boss's movement, attacks and physics, swaps in the death
 * sprite, and picks a random knockback direction and distance. Each update moves the root along a
 * knockback-plus-hop path from its frozen position and pitches the visual over. Once the pitch
 * completes, the sprite fades out and the root is destroyed. Colour, gray overlay and alpha are
 * written in the pre-render step from progress values that the update step computes, so the two
 * steps share these fields.
 */
using Sandbox.Main.Prefabs.Game.Bosses.Bush.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Mobs.Shared.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Events;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Events.EventAttributes;

namespace Sandbox.Main.Prefabs.Game.Bosses.Shared.Visual.Animation;

/// <summary>
/// Plays the boss death sprite, rotates the sprite, converts the sprite to gray,
/// then fades it out.
/// </summary>
public sealed class BossDeathVisual : Component, IUpdateSubscriber, IPreRenderSubscriber
{
    /// <summary>
    /// Duration of the rotate phase of the death animation.
    /// </summary>
    [Property, Title("Rotate Duration"), DefaultValue(0.3f)]
    public float RotateDuration { get; set; } = 0.3f;

    /// <summary>
    /// Fade duration after the rotate phase.
    /// </summary>
    [Property, Title("Fade Duration"), DefaultValue(0.4f)]
    public float FadeDuration { get; set; } = 0.4f;

    /// <summary>
    /// Pitch target, in degrees, applied to the visual's local rotation.
    /// </summary>
    [Property, Title("Death Pitch (X)"), DefaultValue(90f)]
    public float DeathPitch { get; set; } = 90f;

    /// <summary>
    /// Duration for applying the gray color overlay during the rotation phase.
    /// </summary>
    [Property, Title("Color Apply Duration"), DefaultValue(0.35f)]
    public float ColorApplyDuration { get; set; } = 0.35f;

    /// <summary>
    /// Maximum overlay strength of the gray color.
    /// </summary>
    [Property, Title("Color Overlay Opacity"), Range(0f, 1f), DefaultValue(0.55f)]
    public float ColorOverlayOpacity { get; set; } = 0.55f;

    /// <summary>
    /// Gray color used for the death effect.
    /// </summary>
    [Property, Title("Death Gray Color")]
    public Color DeathGrayColor { get; set; } = Color.Gray;

    /// <summary>
    /// Small upward jump at the start of the death animation.
    /// </summary>
    [Property, Group("Death Motion"), Title("Jump Height"), DefaultValue(10f)]
    public float JumpHeight { get; set; } = 10f;

    /// <summary>
    /// How long the death jump takes.
    /// </summary>
    [Property, Group("Death Motion"), Title("Jump Duration"), DefaultValue(0.18f)]
    public float JumpDuration { get; set; } = 0.18f;

    /// <summary>
    /// Maximum horizontal knockback in a random direction.
    /// </summary>
    [Property, Group("Death Motion"), Title("Knockback Distance"), DefaultValue(32f)]
    public float KnockbackDistance { get; set; } = 32f;

    /// <summary>
    /// How long the knockback takes.
    /// </summary>
    [Property, Group("Death Motion"), Title("Knockback Duration"), DefaultValue(0.35f)]
    public float KnockbackDuration { get; set; } = 0.35f;

    /// <summary>
    /// Randomizes knockback distance once per death instead of using the fixed distance every time.
    /// </summary>
    [Property, Group("Death Motion"), Title("Randomize Knockback Distance"), DefaultValue(true)]
    public bool RandomizeKnockbackDistance { get; set; } = true;

    /// <summary>
    /// Maximum percentage difference from KnockbackDistance when randomized.
    /// 0.35 = +/- 35%.
    /// </summary>
    [Property, Group("Death Motion"), Title("Knockback Distance Variation"), Range(0f, 1f), DefaultValue(0.35f)]
    public float KnockbackDistanceVariation { get; set; } = 0.35f;

    /// <summary>
    /// Fall covers the pitch-over. Fade starts on the frame after the pitch reaches full and lasts
    /// until the root is destroyed.
    /// </summary>
    private enum DeathAnimationPhase
    {
        Fall,
        Fade
    }

    /// <summary>
    /// This is the hierarchy root, or this object when it has no root. Events, freezing, motion and
    /// destruction all act on it.
    /// </summary>
    private GameObject bossRoot;
    /// <summary>
    /// This is the object carrying BossSpriteVisual, or the root when there is none. Only its local
    /// rotation is pitched.
    /// </summary>
    private GameObject visualObject;
    private BossSpriteVisual bossSpriteVisual;
    private SpriteRenderer spriteRenderer;
    /// <summary>
    /// Captured when the death starts so the pitch is applied on top of whatever rotation the
    /// visual already had.
    /// </summary>
    private Rotation baseLocalRotation;
    /// <summary>
    /// This is the anchor that each frame's knockback and jump offsets are added to, rather than
    /// being added to the previous frame's position.
    /// </summary>
    private Vector3 frozenWorldPosition;
    private Rotation frozenWorldRotation;

    private Vector3 knockbackDirection;
    private float knockbackDistanceActual;

    private DeathAnimationPhase phase = DeathAnimationPhase.Fall;
    private float deathElapsed;
    private float fadeElapsed;
    private float rotateProgress;
    private float colorProgress;
    private float fadeProgress;
    /// <summary>
    /// This is the overlay strength snapshotted when the pitch completes, so the gray shrinks from
    /// its reached value during the fade. With defaults, the pitch ends at 0.3s, when colour
    /// progress is 0.3/0.35 ≈ 0.857, which gives ≈ 0.47.
    /// </summary>
    private float overlayStrengthAtFall;
    /// <summary>
    /// This is only ever set, never cleared, because the animation ends by destroying the root. It
    /// blocks repeat death events and gates the update and pre-render work.
    /// </summary>
    private bool isAnimatingDeath;

    protected override void OnStart()
    {
        bossRoot = GameObject.Root ?? GameObject;
        cacheVisualObjects();
    }

    protected override void OnEnabled()
    {
        if (bossRoot is null)
        {
            bossRoot = GameObject.Root ?? GameObject;
        }

        // The death event is raised on the root, so subscribing there lets this component react
        // even when it sits on a child object.
        EventSystem.subscribe<DeathAttribute>(bossRoot, animateDeath);
    }

    protected override void OnDisabled()
    {
        if (bossRoot is null)
        {
            bossRoot = GameObject.Root ?? GameObject;
        }

        // Skips unsubscribing when the root is no longer a valid object.
        if (bossRoot is null || !bossRoot.IsValid())
        {
            return;
        }

        EventSystem.unsubscribe<DeathAttribute>(bossRoot, animateDeath);
    }

    protected override void OnUpdate()
    {
        updateDeathAnimation();
    }

    protected override void OnPreRender()
    {
        // Colour and alpha are written here rather than in OnUpdate, so they use the progress
        // values the update step just computed.
        applyDeathVisualState();
    }

    private void animateDeath(object[] args)
    {
        if (isAnimatingDeath)
        {
            return;
        }

        cacheVisualObjects();

        // Without an enabled renderer on a valid visual there is nothing to animate, so the boss
        // is removed at once.
        if (spriteRenderer is null || visualObject is null || !visualObject.IsValid())
        {
            destroyBossRoot();
            return;
        }

        // Freezing comes first so that physics and movement stop before the death motion starts
        // writing positions directly.
        freezeBossSimulation();

        if (bossSpriteVisual is not null)
        {
            // Disabling the sprite visual stops it from driving the renderer while the death
            // sprite plays.
            bossSpriteVisual.Enabled = false;
        }

        isAnimatingDeath = true;
        phase = DeathAnimationPhase.Fall;
        deathElapsed = 0f;
        fadeElapsed = 0f;
        rotateProgress = 0f;
        colorProgress = 0f;
        fadeProgress = 0f;

        // Captured before any pitch is applied, so it is the pre-death rotation.
        baseLocalRotation = visualObject.LocalRotation;

        setupDeathMotion();
        playDeathSpriteIfNeeded();
        applyDeathRenderSettings();
        applyDeathVisualState();
    }

    private void freezeBossSimulation()
    {
        if (bossRoot is null || !bossRoot.IsValid())
        {
            return;
        }

        // Position and rotation are read before rigidbodies are disabled and become the fixed
        // origin of the death motion.
        frozenWorldPosition = bossRoot.WorldPosition;
        frozenWorldRotation = bossRoot.WorldRotation;

        foreach (RigidbodyMovement movement in bossRoot.Components.GetAll<RigidbodyMovement>(FindMode.EverythingInSelfAndDescendants))
        {
            movement.Enabled = false;
        }

        foreach (BushBossMovement bushMovement in bossRoot.Components.GetAll<BushBossMovement>(FindMode.EverythingInSelfAndDescendants))
        {
            bushMovement.Enabled = false;
        }

        foreach (MobWeaponAttack weaponAttack in bossRoot.Components.GetAll<MobWeaponAttack>(FindMode.EverythingInSelfAndDescendants))
        {
            weaponAttack.Enabled = false;
        }

        // Zeroing velocity and then disabling motion, the body and the colliders stops physics
        // from moving the boss against the direct position writes and stops it colliding while
        // dying.
        foreach (Rigidbody rigidbody in bossRoot.Components.GetAll<Rigidbody>(FindMode.EverythingInSelfAndDescendants))
        {
            rigidbody.Velocity = Vector3.Zero;
            rigidbody.AngularVelocity = Vector3.Zero;
            rigidbody.MotionEnabled = false;
            rigidbody.Enabled = false;
        }

        foreach (Collider collider in bossRoot.Components.GetAll<Collider>(FindMode.EverythingInSelfAndDescendants))
        {
            collider.Enabled = false;
        }
    }

    private void setupDeathMotion()
    {
        // A uniform angle gives a random horizontal unit vector, with Z left at zero, so knockback
        // never lifts the boss.
        float angle = Sandbox.Game.Random.Float(0f, MathF.PI * 2f);
        knockbackDirection = new Vector3(MathF.Cos(angle), MathF.Sin(angle), 0f);

        knockbackDistanceActual = KnockbackDistance;

        // Very small distances skip randomisation. Negative variation is clamped to zero.
        if (RandomizeKnockbackDistance && KnockbackDistance > 0.01f)
        {
            float variation = MathF.Max(0f, KnockbackDistanceVariation);
            // With distance 32 and variation 0.35, the multiplier lies in [0.65, 1.35], so the
            // distance falls between 20.8 and 43.2.
            knockbackDistanceActual *= Sandbox.Game.Random.Float(1f - variation, 1f + variation);
        }
    }

    private void applyDeathMotion()
    {
        if (bossRoot is null || !bossRoot.IsValid())
        {
            return;
        }

        float knockbackT = getPhaseProgress(deathElapsed, KnockbackDuration);
        // This is a quadratic ease-out, so the movement starts fast and slows down. At half time
        // (t = 0.5) the boss has covered 1 − 0.25 = 0.75 of the distance, which is 24 units of 32.
        float easedKnockbackT = 1f - MathF.Pow(1f - knockbackT, 2f);

        Vector3 knockbackOffset = knockbackDirection * knockbackDistanceActual * easedKnockbackT;
        float jumpOffset = getJumpOffset(deathElapsed);

        bossRoot.WorldPosition =
            frozenWorldPosition +
            knockbackOffset +
            new Vector3(0f, 0f, jumpOffset);

        // Rotation is re-imposed each frame so that only the visual child pitches and the root
        // stays at its frozen facing.
        bossRoot.WorldRotation = frozenWorldRotation;
    }

    private float getJumpOffset(float elapsed)
    {
        // The hop is skipped for negligible height or duration and ends exactly at JumpDuration.
        if (JumpHeight <= 0.01f || JumpDuration <= 0.001f || elapsed >= JumpDuration)
        {
            return 0f;
        }

        // This is a half-sine arc from 0 up to the peak and back to 0. With defaults, elapsed 0.09
        // of 0.18 gives sin(π/2) = 1, which is the full 10 units.
        return JumpHeight * MathF.Sin((elapsed / JumpDuration) * MathF.PI);
    }

    private void cacheVisualObjects()
    {
        if (bossRoot is null)
        {
            bossRoot = GameObject.Root ?? GameObject;
        }

        bossSpriteVisual = bossRoot.Components.Get<BossSpriteVisual>(FindMode.EverythingInSelfAndDescendants);
        visualObject = bossSpriteVisual?.GameObject ?? bossRoot;
        // Only enabled renderers are found. A disabled one leaves this null, which makes
        // animateDeath destroy the boss immediately.
        spriteRenderer = visualObject.Components.Get<SpriteRenderer>(includeDisabled: false);
    }

    private void playDeathSpriteIfNeeded()
    {
        Sprite deathSprite = bossSpriteVisual?.DeathSprite;

        if (deathSprite is null)
        {
            return;
        }

        spriteRenderer.Sprite = deathSprite;

        // Only the first animation of the death sprite is played.
        Sprite.Animation animation = deathSprite.GetAnimation(0);

        if (animation is null)
        {
            return;
        }

        // Setting both the starting name and playing the animation puts the renderer on the death
        // animation now.
        spriteRenderer.StartingAnimationName = animation.Name;
        spriteRenderer.PlayAnimation(animation.Name);
    }

    private void updateDeathAnimation()
    {
        if (!isAnimatingDeath || spriteRenderer is null || visualObject is null || !visualObject.IsValid())
        {
            return;
        }

        // This runs before deathElapsed advances, so the motion uses the previous frame's elapsed
        // time and starts from the exact frozen position.
        applyDeathMotion();

        deathElapsed += Time.Delta;
        rotateProgress = getPhaseProgress(deathElapsed, RotateDuration);
        colorProgress = getPhaseProgress(deathElapsed, ColorApplyDuration);

        applyRotateAndGray(rotateProgress);

        // Returning here means the fade begins counting on the frame after the pitch completes,
        // not on the same frame.
        if (phase == DeathAnimationPhase.Fall)
        {
            if (rotateProgress >= 1f)
            {
                overlayStrengthAtFall = colorProgress * ColorOverlayOpacity;
                phase = DeathAnimationPhase.Fade;
            }

            return;
        }

        fadeElapsed += Time.Delta;
        fadeProgress = getPhaseProgress(fadeElapsed, FadeDuration);

        applyFade(fadeProgress);

        // A fade progress of 1 means alpha has reached 0. The root, including this component, is
        // then destroyed.
        if (fadeProgress >= 1f)
        {
            destroyBossRoot();
        }
    }

    private void applyDeathRenderSettings()
    {
        if (spriteRenderer is null)
        {
            return;
        }

        // Turning off opaque rendering allows alpha blending, and a zero alpha cutoff keeps partly
        // faded pixels from being clipped during the fade.
        spriteRenderer.Lighting = false;
        spriteRenderer.Opaque = false;
        spriteRenderer.Shadows = false;
        spriteRenderer.AlphaCutoff = 0f;
    }

    public bool IsAnimatingDeath => isAnimatingDeath;

    private void applyDeathVisualState()
    {
        if (!isAnimatingDeath || spriteRenderer is null)
        {
            return;
        }

        // The settings are re-applied every frame so that they hold for the whole animation.
        applyDeathRenderSettings();

        float overlayStrength = colorProgress * ColorOverlayOpacity;
        float alpha = 1f;

        // During the fade, alpha and overlay drop together. At fade progress 0.5, alpha is 0.5 and
        // the overlay is half of its snapshot.
        if (phase == DeathAnimationPhase.Fade)
        {
            overlayStrength = overlayStrengthAtFall * (1f - fadeProgress);
            alpha = 1f - fadeProgress;
        }

        spriteRenderer.Color = Color.White.WithAlpha(alpha);
        spriteRenderer.OverlayColor = DeathGrayColor.WithAlpha(overlayStrength);
    }

    /// <summary>
    /// This is the elapsed time as a fraction of the duration, capped at 1. For example, 0.15 of
    /// 0.3 gives 0.5. Durations of 0.001 or less count as instantly complete, which also avoids
    /// dividing by zero.
    /// </summary>
    private static float getPhaseProgress(float elapsed, float duration)
    {
        if (duration <= 0.001f)
        {
            return 1f;
        }

        return MathF.Min(1f, elapsed / duration);
    }

    private void applyRotateAndGray(float progress)
    {
        // The pitch grows linearly, for example 45° at progress 0.5 with the default 90°. The gray
        // comes from the overlay in applyDeathVisualState.
        float pitch = DeathPitch * progress;
        visualObject.LocalRotation = baseLocalRotation * Rotation.From(new Angles(pitch, 0f, 0f));
    }

    private void applyFade(float progress)
    {
        // The visual is held at full pitch throughout the fade. Transparency is applied in
        // applyDeathVisualState.
        visualObject.LocalRotation = baseLocalRotation * Rotation.From(new Angles(DeathPitch, 0f, 0f));
    }

    private void destroyBossRoot()
    {
        if (bossRoot is null || !bossRoot.IsValid())
        {
            return;
        }

        bossRoot.Destroy();
    }
}
