/*
 * Plays a one-shot destroy sprite animation on its own GameObject, then destroys that object. Call
 * setup after creation: it builds the SpriteRenderer, subscribes to its animation-end event,
 * starts the first animation and arms a timer for the animation's length. Whichever of the event
 * and OnUpdate's timer check fires first destroys the object. OnDestroy removes the event handler.
 */
using Sandbox;
using Sandbox.Rendering;

namespace Sandbox.Main.Prefabs.Game.Mobs.Cocoon.Visual.Effects;

public sealed class CocoonDestroySpriteVisual : Component, Sandbox.Internal.IUpdateSubscriber
{
	protected override void OnUpdate()
	{
		if (destroyTimer)
			destroySelf();
	}

	protected override void OnDestroy()
	{
		if (spriteRenderer is not null)
			spriteRenderer.OnAnimationEnd -= onAnimationEnd;
	}

	public void setup(
		Sprite destroySprite,
		float spriteSize,
		SpriteRenderer.BillboardMode billboard,
		bool spriteLighting,
		bool castShadows,
		float shadowAlphaCutoff
	) {
		if (destroySprite is null)
		{
			destroySelf();
			return;
		}

		spriteRenderer = Components.Create<SpriteRenderer>();
		spriteRenderer.Sprite = destroySprite;
		spriteRenderer.Size = new Vector2(spriteSize, spriteSize);
		spriteRenderer.Billboard = billboard;
		spriteRenderer.TextureFilter = FilterMode.Point;
		spriteRenderer.IsSorted = true;
		spriteRenderer.PlaybackSpeed = 1f;
		// Lighting is forced on whenever shadows are cast, even if spriteLighting is false.
		spriteRenderer.Lighting = spriteLighting || castShadows;
		spriteRenderer.Opaque = castShadows;
		spriteRenderer.AlphaCutoff = shadowAlphaCutoff;
		spriteRenderer.Shadows = castShadows;
		spriteRenderer.OnAnimationEnd += onAnimationEnd;
		// The handler is already attached here, so the early return below still relies on
		// OnDestroy to detach it.
		var animation = destroySprite.GetAnimation(0);
		if (animation is null)
		{
			destroySelf();
			return;
		}

		spriteRenderer.StartingAnimationName = animation.Name;
		spriteRenderer.PlayAnimation(animation.Name);
		// The timer is a fallback if the end event never arrives: 12 frames at 24 fps gives 0.5
		// seconds.
		destroyTimer = getAnimationDuration(destroySprite);
	}

	private void onAnimationEnd(string animationName)
	{
		destroySelf();
	}

	private float getAnimationDuration(Sprite sprite)
	{
		// 0.35 seconds is used when there is no animation, no frames or a frame rate of zero or
		// less.
		var animation = sprite?.GetAnimation(0);
		if (animation is null)
			return 0.35f;

		if (animation.FrameRate <= 0f || animation.Frames is null || animation.Frames.Count == 0)
			return 0.35f;

		return animation.Frames.Count / animation.FrameRate;
	}

	private void destroySelf()
	{
		// Both the timer and the end event can reach this, so a second call returns once the
		// object is gone.
		if (!GameObject.IsValid())
			return;

		GameObject.Destroy();
	}

	private SpriteRenderer spriteRenderer;
	private TimeUntil destroyTimer;
}
