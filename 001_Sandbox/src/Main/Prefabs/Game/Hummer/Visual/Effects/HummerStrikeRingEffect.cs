/*
 * Draws a ring as a closed line loop in the scene world that grows to its radius and then fades
 * out. setup places the ring, resets the animation state and creates the SceneLineObject. Each
 * pre-render, rebuildRing advances the animation by Time.Delta and redraws the loop. When the fade
 * completes, the component's GameObject is destroyed and OnDestroy deletes the line object. On a
 * dedicated server no line object is created, so only the timers run.
 */
using System;

namespace Sandbox.Main.Prefabs.Game.Hummer.Visual.Effects;

public sealed class HummerStrikeRingEffect : Component
{
    [Property, Title( "Цвет кольца" )]
    public Color RingColor { get; set; } = new Color( 0.25f, 0.55f, 1.0f, 0.7f );

    [Property, Title( "Толщина линии" ), Default( 2.0f )]
    public float RingLineWidth { get; set; } = 2.0f;

    [Property, Title( "Сегментов круга" ), Default( 48 )]
    public int RingSegments { get; set; } = 48;

    protected override void OnPreRender()
    {
        rebuildRing();
    }

    protected override void OnDestroy()
    {
        destroyLineObject();
    }

    /// <summary>
    /// The ring sits heightOffset units above worldPosition. A negative radius is clamped to 0,
    /// which keeps the ring hidden.
    /// </summary>
    public void setup( Vector3 worldPosition, float radius, float expandDuration, float fadeDuration, float heightOffset )
    {
        WorldPosition = worldPosition + Vector3.Up * heightOffset;
        targetRadius = MathF.Max( 0f, radius );
        ExpandDuration = expandDuration;
        FadeDuration = fadeDuration;
        expandTime = 0f;
        fadeTime = 0f;
        phase = AnimationPhase.Expand;
        currentRadius = 0f;
        currentOpacity = 1f;
        ensureLineObject();
    }

    private void ensureLineObject()
    {
        // A valid line object is reused, so calling setup again does not create a second one.
        if ( lineObject != null && lineObject.IsValid() )
            return;

        if ( Application.IsDedicatedServer )
            return;

        if ( Scene is null )
            return;

        lineObject = new SceneLineObject( Scene.SceneWorld );
        // The line stays hidden until rebuildRing has added points to it.
        lineObject.RenderingEnabled = false;
    }

    private void destroyLineObject()
    {
        lineObject?.Delete();
        lineObject = null;
    }

    private void rebuildRing()
    {
        updateAnimation();

        if ( lineObject is null || !lineObject.IsValid() )
            return;

        // With fewer than 3 segments no ring can be formed, so the line is hidden instead of
        // drawn.
        if ( currentRadius <= 0f || RingSegments < 3 )
        {
            lineObject.RenderingEnabled = false;
            return;
        }

        var worldTransform = WorldTransform;
        // Opacity scales the configured alpha; for example, alpha 0.7 at opacity 0.5 gives 0.35.
        var lineColor = RingColor.WithAlpha( RingColor.a * currentOpacity );

        lineObject.StartCap = SceneLineObject.CapStyle.Rounded;
        lineObject.EndCap = SceneLineObject.CapStyle.Rounded;
        lineObject.Face = SceneLineObject.FaceMode.Normal;
        lineObject.RenderingEnabled = true;
        lineObject.Transform = worldTransform;
        lineObject.Flags.CastShadows = false;
        lineObject.Flags.IsOpaque = false;
        lineObject.Flags.IsTranslucent = true;

        lineObject.Attributes.Set( "BaseTexture", Texture.White );
        lineObject.Attributes.SetCombo( "D_OPAQUE", 0 );
        lineObject.Attributes.SetCombo( "D_BLEND", 0 );

        lineObject.StartLine();

        var angleStep = 360f / RingSegments;

        // The loop runs RingSegments + 1 times, so the last point at 360° lands on the first and
        // closes the loop. With 48 segments the step is 7.5° and 49 points are added.
        for ( var i = 0; i <= RingSegments; i++ )
        {
            var angle = MathX.DegreeToRadian( i * angleStep );
            var localPoint = new Vector3(
                MathF.Cos( angle ) * currentRadius,
                MathF.Sin( angle ) * currentRadius,
                0f
            );
            var pointWorld = worldTransform.PointToWorld( localPoint );
            // t runs from 0 at the first point to 1 at the last.
            var t = (float)i / RingSegments;

            lineObject.AddLinePoint( pointWorld, worldTransform.Up, lineColor, RingLineWidth, t );
        }

        lineObject.EndLine();
    }

    private void updateAnimation()
    {
        if ( phase == AnimationPhase.Expand )
        {
            expandTime += Time.Delta;

            // With a 0.15 s expand, 0.075 s in gives progress 0.5 and half the target radius.
            var progress = MathF.Min( 1f, expandTime / ExpandDuration );
            currentRadius = targetRadius * progress;

            if ( progress >= 1f )
                phase = AnimationPhase.Fade;

            // Returning here means fading starts on the next frame.
            return;
        }

        if ( phase == AnimationPhase.Fade )
        {
            fadeTime += Time.Delta;

            var progress = MathF.Min( 1f, fadeTime / FadeDuration );
            currentRadius = targetRadius;
            currentOpacity = 1f - progress;

            // Destroying the GameObject ends the effect, and OnDestroy then deletes the line
            // object.
            if ( progress >= 1f )
                GameObject.Destroy();
        }
    }

    private enum AnimationPhase
    {
        Expand,
        Fade
    }

    private AnimationPhase phase;
    private SceneLineObject lineObject;

    private float targetRadius;
    private float currentRadius;
    

    // Animation
    private float ExpandDuration = 0.15f;
    private float FadeDuration = 0.25f;
    private float expandTime;
    private float fadeTime;
    private float currentOpacity = 1f;
}
