/*
 * Sinks the cocoon's root straight down and fades its sprites out, then reports completion.
 * beginExpire records the root's start position, caches every sprite renderer with its color, and
 * turns off rigidbodies, colliders and the other cocoon visuals so nothing else moves the root.
 * Each OnUpdate then advances the elapsed time, lowers the root along an eased curve and sets
 * sprite alpha from the same linear progress. When progress reaches 1 the animation stops and the
 * callback runs once. OnPreRender applies the alpha again before drawing.
 */
using System;
using System.Collections.Generic;

namespace Sandbox.Main.Prefabs.Game.Mobs.Cocoon.Visual.Effects;

/// <summary>
/// Визуал истечения времени жизни взрывателя кокона.
/// Проваливается в землю, затем плавно исчезает.
/// Подключается на корень префаба кокона рядом с визуалом.
/// </summary>
public sealed class CocoonLifetimeExpireVisual : Component
{
    /// <summary>
    /// Вертикальное смещение просадки кокона в землю, в единицах мира (вниз по Z).
    /// </summary>
    [Property, Group( "Lifetime Expire" ), Title( "Глубина проваливания" )]
    public float SinkDistance { get; set; } = 48f;

    /// <summary>
    /// Длительность анимации взрывателя по времени жизни, в секундах.
    /// </summary>
    [Property, Group( "Lifetime Expire" ), Title( "Длительность анимации" )]
    public float ExpireDuration { get; set; } = 0.65f;

    /// <summary>
    /// Parallel to spriteBaseColors: both are filled together in cacheSpriteRenderers, so index i
    /// in one matches index i in the other.
    /// </summary>
    private readonly List<SpriteRenderer> spriteRenderers = new();
    private readonly List<Color> spriteBaseColors = new();
    private GameObject cocoonRoot;
    private Vector3 startWorldPosition;
    /// <summary>
    /// Run once when the animation finishes, then cleared.
    /// </summary>
    private Action onCompleteCallback;
    private float expireElapsed;
    private float fadeProgress;
    private bool isExpiring;

    protected override void OnUpdate()
    {
        if ( !isExpiring )
        {
            return;
        }

        updateExpireAnimation();
    }

    protected override void OnPreRender()
    {
        if ( !isExpiring )
        {
            return;
        }

        // Uses the fadeProgress stored by the last update, so sprites keep the faded alpha right
        // before rendering.
        applySpriteFade();
    }

    /// <summary>
    /// Запускает анимацию истечения времени. Возвращает false, если анимация уже идёт.
    /// </summary>
    public bool beginExpire( Action onComplete )
    {
        if ( isExpiring )
        {
            // A second call while running leaves the first callback in place and drops the new
            // one.
            return false;
        }

        isExpiring = true;
        onCompleteCallback = onComplete;
        expireElapsed = 0f;
        // Falls back to this object when Root is null.
        cocoonRoot = GameObject.Root ?? GameObject;
        // Each frame's sink is measured from this fixed point rather than added to the current
        // position.
        startWorldPosition = cocoonRoot.WorldPosition;

        cacheSpriteRenderers();
        disableSimulation();
        disableCompetingVisuals();
        // Unlit, non-opaque sprites with a zero alpha cutoff keep drawing while partly transparent
        // instead of popping out.
        applyFadeRenderSettings();

        return true;
    }

    private void cacheSpriteRenderers()
    {
        spriteRenderers.Clear();
        spriteBaseColors.Clear();

        foreach ( var renderer in cocoonRoot.Components.GetAll<SpriteRenderer>( Sandbox.FindMode.EverythingInSelfAndDescendants ) )
        {
            if ( renderer is null || !renderer.IsValid() )
            {
                continue;
            }

            spriteRenderers.Add( renderer );
            spriteBaseColors.Add( renderer.Color );
        }
    }

    private void disableSimulation()
    {
        foreach ( var rigidbody in cocoonRoot.Components.GetAll<Rigidbody>( Sandbox.FindMode.EverythingInSelfAndDescendants ) )
        {
            rigidbody.Velocity = Vector3.Zero;
            rigidbody.AngularVelocity = Vector3.Zero;
            rigidbody.MotionEnabled = false;
            // Colliders are also switched off below so physics no longer pushes the root while
            // WorldPosition is set directly.
            rigidbody.Enabled = false;
        }

        foreach ( var collider in cocoonRoot.Components.GetAll<Collider>( Sandbox.FindMode.EverythingInSelfAndDescendants ) )
        {
            collider.Enabled = false;
        }
    }

    private void disableCompetingVisuals()
    {
        // These components also write the transform and would fight the sink.
        foreach ( var popVisual in cocoonRoot.Components.GetAll<CocoonSpawnPopVisual>( Sandbox.FindMode.EverythingInSelfAndDescendants ) )
        {
            popVisual.Enabled = false;
        }

        foreach ( var bounceVisual in cocoonRoot.Components.GetAll<CocoonHitBounceVisual>( Sandbox.FindMode.EverythingInSelfAndDescendants ) )
        {
            bounceVisual.Enabled = false;
        }

        foreach ( var pulseVisual in cocoonRoot.Components.GetAll<Animation.CocoonSpriteVisual>( Sandbox.FindMode.EverythingInSelfAndDescendants ) )
        {
            pulseVisual.Enabled = false;
        }
    }

    private void applyFadeRenderSettings()
    {
        foreach ( var renderer in spriteRenderers )
        {
            if ( renderer is null || !renderer.IsValid() )
            {
                continue;
            }

            renderer.Lighting = false;
            renderer.Opaque = false;
            renderer.Shadows = false;
            renderer.AlphaCutoff = 0f;
        }
    }

    private void updateExpireAnimation()
    {
        expireElapsed += Time.Delta;

        var sinkProgress = getPhaseProgress( expireElapsed, ExpireDuration );
        // Quadratic ease-in. With 0.65 s and 48 units, at 0.325 s progress is 0.5: the root sits
        // 12 units down at alpha 0.5. At 0.65 s it is 48 units down at alpha 0.
        var sinkEase = sinkProgress * sinkProgress;

        cocoonRoot.WorldPosition = startWorldPosition - new Vector3( 0f, 0f, SinkDistance * sinkEase );

        fadeProgress = sinkProgress;
        applySpriteFade();

        if ( sinkProgress < 1f )
        {
            return;
        }

        // Clamped progress leaves the final frame fully sunk and fully transparent.
        isExpiring = false;
        onCompleteCallback?.Invoke();
        onCompleteCallback = null;
    }

    private void applySpriteFade()
    {
        var alpha = 1f - fadeProgress;

        for ( var index = 0; index < spriteRenderers.Count; index++ )
        {
            var renderer = spriteRenderers[index];
            if ( renderer is null || !renderer.IsValid() )
            {
                continue;
            }

            // White is used only if the two lists have different lengths.
            var baseColor = index < spriteBaseColors.Count ? spriteBaseColors[index] : Color.White;
            renderer.Color = baseColor.WithAlpha( alpha );
        }
    }

    private static float getPhaseProgress( float elapsed, float duration )
    {
        if ( duration <= 0.001f )
        {
            // A near-zero duration finishes on the first update, with a full sink and zero alpha
            // at once.
            return 1f;
        }

        return MathF.Min( 1f, elapsed / duration );
    }
}
