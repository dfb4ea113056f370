/*
 * Spins a GameObject around one local axis at RotationSpeed degrees per second, layered on top of
 * its starting local rotation. OnStart picks the start angle, configures a SpriteRenderer when one
 * exists or a Sprite is set, and applies the first rotation; OnUpdate advances and wraps the angle
 * each frame.
 */
namespace Sandbox.Main.Prefabs.Game.Shared.Visual.Animation;

[Title("Sprite Rotation Visual")]
[Category("Visual")]
public sealed class SpriteRotationVisual : Component, Component.IUpdateSubscriber
{
    [Property, Title("Rotation Axis"), DefaultValue(SpriteRotationAxis.Y)] public SpriteRotationAxis RotationAxis { get; set; } = SpriteRotationAxis.Y;
    [Property, Title("Rotation Speed"), DefaultValue(90f)] public float RotationSpeed { get; set; } = 90f;
    [Property, Title("Initial Angle"), DefaultValue(0f)] public float InitialAngle { get; set; }
    [Property, Title("Randomize Initial Angle")] public bool RandomizeInitialAngle { get; set; }
    [Property, Title("Sprite"), Group("Sprite Setup")] public Sprite? Sprite { get; set; }
    [Property, Group("Sprite Setup"), DefaultValue(64f)] public float SpriteSize { get; set; } = 64f;
    [Property, Title("Billboard"), Group("Sprite Setup"), DefaultValue(SpriteRenderer.BillboardMode.YAxisLock)]
    public SpriteRenderer.BillboardMode Billboard { get; set; } = SpriteRenderer.BillboardMode.YAxisLock;

    SpriteRenderer? spriteRenderer;
    Rotation baseLocalRotation;
    float currentAngle;

    protected override void OnStart()
    {
        currentAngle = RandomizeInitialAngle ? Sandbox.Game.Random.Float(0f, 360f) : InitialAngle;
        // Captured once, so each frame composes the spin onto the original rotation instead of
        // accumulating.
        baseLocalRotation = LocalRotation;
        setupSpriteRendererIfNeeded();
        applyRotation();
    }

    protected override void OnUpdate()
    {
        // Near-zero speeds skip the update, leaving the start rotation in place.
        if (MathF.Abs(RotationSpeed) <= 0.001f)
            return;

        // Example: 350 + 90 × 0.2 = 368 wraps to 8.
        currentAngle = wrapAngle(currentAngle + RotationSpeed * Time.Delta);
        applyRotation();
    }

    void setupSpriteRendererIfNeeded()
    {
        spriteRenderer = Components.Get<SpriteRenderer>();
        // Without a renderer and without a Sprite, nothing is created or changed.
        if (spriteRenderer is null && Sprite is null)
            return;

        if (spriteRenderer is null)
            spriteRenderer = Components.Create<SpriteRenderer>();

        // An existing renderer keeps its own sprite when Sprite is unset, but its size, billboard
        // and filter are still overwritten.
        if (Sprite is not null)
            spriteRenderer.Sprite = Sprite;

        spriteRenderer.Size = new Vector2(SpriteSize, SpriteSize);
        spriteRenderer.Billboard = Billboard;
        spriteRenderer.TextureFilter = Rendering.FilterMode.Point;
        spriteRenderer.IsSorted = true;
    }

    void applyRotation()
    {
        LocalRotation = baseLocalRotation * Rotation.From(getRotationAngles(currentAngle));
    }

    Angles getRotationAngles(float angle)
    {
        return RotationAxis switch
        {
            SpriteRotationAxis.X => new Angles(angle, 0f, 0f),
            SpriteRotationAxis.Y => new Angles(0f, angle, 0f),
            SpriteRotationAxis.Z => new Angles(0f, 0f, angle),
            _ => new Angles(0f, angle, 0f)
        };
    }

    static float wrapAngle(float angle)
    {
        angle %= 360f;
        // % keeps the sign, so -30 becomes 330.
        if (angle < 0f)
            angle += 360f;

        return angle;
    }
}
