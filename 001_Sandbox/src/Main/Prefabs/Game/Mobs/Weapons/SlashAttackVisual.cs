/*
 * Places and orients a slash sprite once at start. It reads the attack direction from its own
 * flattened forward and sets itself at the parent's position, pushed out horizontally along that
 * direction. It then turns to face that direction plus editable sprite offsets, and configures a
 * SpriteRenderer to play the sprite. It does nothing without a sprite, a valid parent or a
 * horizontal direction.
 */
using System;
using Sandbox.Rendering;

namespace Sandbox.Main.Prefabs.Game.Mobs.Weapons
{
    public sealed class SlashAttackVisual : Component
    {
        [Property, Title("Slash Sprite")]
        public Sprite SlashSprite { get; set; }

        [Property]
        public float VisualOffset { get; set; } = 70f;

        [Property]
        public float SpriteSize { get; set; } = 128f;

        [Property]
        public float VisualHeightOffset { get; set; } = 0f;

        [Property, Group("Sprite Rotation"), Title("Pitch")]
        public float SpritePitchOffset { get; set; } = 0f;

        [Property, Group("Sprite Rotation"), Title("Yaw")]
        public float SpriteYawOffset { get; set; } = 0f;

        [Property, Group("Sprite Rotation"), Title("Roll")]
        public float SpriteRollOffset { get; set; } = 0f;

        SpriteRenderer spriteRenderer;

        protected override void OnStart()
        {
            playSlashVisual();
        }

        void playSlashVisual()
        {
            if (SlashSprite == null)
            {
                return;
            }

            var attackDirection = getAttackDirection();

            if (attackDirection.IsNearlyZero())
            {
                return;
            }

            var parentObject = GameObject.Parent;

            if (!parentObject.IsValid())
            {
                return;
            }

            var origin = parentObject.WorldPosition;
            var position = origin + attackDirection * VisualOffset;
            // Height comes only from the parent plus VisualHeightOffset: a parent at (0, 0, 50)
            // with direction (0, 1, 0) and offset 70 gives (0, 70, 50).
            position.z = origin.z + VisualHeightOffset;

            WorldPosition = position;
            applyPrefabRotation(attackDirection);

            // Reuses an existing SpriteRenderer or adds one.
            spriteRenderer = Components.Get<SpriteRenderer>() ?? Components.Create<SpriteRenderer>();

            spriteRenderer.Sprite = SlashSprite;
            spriteRenderer.Size = SpriteSize;
            spriteRenderer.Billboard = SpriteRenderer.BillboardMode.PreserveWorldPosition;
            spriteRenderer.TextureFilter = FilterMode.Point;
            spriteRenderer.Lighting = false;
            spriteRenderer.IsSorted = true;
            spriteRenderer.PlayAnimation();
        }

        Vector3 getAttackDirection()
        {
            var forward = WorldRotation.Forward;
            forward.z = 0f;

            // A forward that points straight up or down flattens to zero, so the local offset from
            // the parent is tried instead.
            if (forward.IsNearlyZero())
            {
                forward = LocalPosition;
                forward.z = 0f;
            }

            if (forward.IsNearlyZero())
            {
                return Vector3.Zero;
            }

            return forward.Normal;
        }

        void applyPrefabRotation(Vector3 attackDirection)
        {
            const float radiansToDegrees = 57.295776f;
            // Direction (0, 1, 0) gives atan2(1, 0) = 90 degrees of yaw.
            var yaw = MathF.Atan2(attackDirection.y, attackDirection.x) * radiansToDegrees;
            var prefabRotation = Rotation.From(new Angles(0f, yaw, 0f));
            var spriteOffsetRotation = Rotation.From(new Angles(SpritePitchOffset, SpriteYawOffset, SpriteRollOffset));

            // The offset rotation is multiplied on the right, so it applies within the yawed
            // frame.
            WorldRotation = prefabRotation * spriteOffsetRotation;
        }
    }
}
