/*
 * Plays a hero death animation when a death event reaches the hero's root object, then destroys
 * that root. On the event, animateDeath caches the sprite objects, freezes movement, attacks,
 * rigidbodies and colliders, picks a random knockback, and enters the Fall phase. Each update
 * advances elapsed time, pitches the visual and moves the root along an eased knockback with a
 * sine jump; once the pitch completes it switches to Fade, which lowers sprite and overlay alpha
 * until the root is destroyed. OnPreRender reapplies colour and render settings from the shared
 * progress fields every frame.
 */
using Sandbox.Main.Prefabs.Game.Hero.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Mobs.Shared.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Events;

namespace Sandbox.Main.Prefabs.Game.Hero.Visual.Animation;

public sealed class HeroDeathVisual : Component {
	
	/// <summary>
	/// Durations are in seconds, counted against Time.Delta; any duration at or below 0.001 makes
	/// its phase complete at once, because getPhaseProgress returns 1.
	/// </summary>
	[Property, Title("Rotate Duration")] public float RotateDuration { get; set; } = 0.3f;
	[Property, Title("Fade Duration")] public float FadeDuration { get; set; } = 0.4f;
	[Property, Title("Death Pitch (X)")] public float DeathPitch { get; set; } = 90f;
	[Property, Title("Color Apply Duration")] public float ColorApplyDuration { get; set; } = 0.35f;
	[Property, Title("Color Overlay Opacity")] [Range(0f, 1f)] public float ColorOverlayOpacity { get; set; } = 0.55f;
	[Property, Title("Death Gray Color")] public Color DeathGrayColor { get; set; } = Color.Gray;
	[Property, Group("Death Motion"), Title("Jump Height")] public float JumpHeight { get; set; } = 10f;
	[Property, Group("Death Motion"), Title("Jump Duration")] public float JumpDuration { get; set; } = 0.18f;
	[Property, Group("Death Motion"), Title("Knockback Distance")] public float KnockbackDistance { get; set; } = 32f;
	[Property, Group("Death Motion"), Title("Knockback Duration")] public float KnockbackDuration { get; set; } = 0.35f;
	[Property, Group("Death Motion"), Title("Randomize Knockback Distance")] public bool RandomizeKnockbackDistance { get; set; } = true;
	/// <summary>
	/// Knockback distance is scaled by a random factor in [1 - v, 1 + v]; with 32 and 0.35 that
	/// gives 20.8 to 43.2. Negative values are clamped to zero.
	/// </summary>
	[Property, Group("Death Motion"), Title("Knockback Distance Variation"), Range(0f, 1f)] public float KnockbackDistanceVariation { get; set; } = 0.35f;

	private GameObject heroRoot;
	private GameObject visualObject;
	private HeroSpriteVisual heroSpriteVisual;
	private SpriteRenderer spriteRenderer;
	/// <summary>
	/// The visual's local rotation when death starts; the death pitch is composed on top of it, so
	/// any existing tilt is kept.
	/// </summary>
	private Rotation baseLocalRotation;

	/// <summary>
	/// The root's pose at the moment of freezing; every frame's motion is an offset from this pose,
	/// so offsets never accumulate.
	/// </summary>
	private Vector3 frozenWorldPosition;
	private Rotation frozenWorldRotation;
	private Vector3 knockbackDirection;
	private float knockbackDistanceActual;

	private DeathAnimationPhase phase;
	private float deathElapsed;
	private float fadeElapsed;
	private float rotateProgress;
	private float colorProgress;
	private float fadeProgress;
	/// <summary>
	/// The overlay alpha reached when Fall ends, used so the overlay fades down from there without
	/// jumping. With rotate 0.3 and colour 0.35, colour progress ends near 0.857, giving about
	/// 0.47.
	/// </summary>
	private float overlayStrengthAtFall;
	/// <summary>
	/// Guards against repeated death events, which are ignored until the root is destroyed.
	/// </summary>
	private bool isAnimatingDeath;

	private enum DeathAnimationPhase {
		Fall,
		Fade
	}

	protected override void OnStart() {
		heroRoot = GameObject.Root ?? GameObject;
		cacheVisualObjects();
	}

	protected override void OnEnabled() {
		heroRoot ??= GameObject.Root ?? GameObject;
		// The subscription is keyed on the root object, so a death event raised anywhere on the
		// hero reaches this component.
		EventSystem.subscribe<EventAttributes.DeathAttribute>(heroRoot, animateDeath);
	}

	protected override void OnDisabled() {
		heroRoot ??= GameObject.Root ?? GameObject;
		// Skips unsubscribing when the root has already been destroyed, for example by
		// destroyHeroRoot.
		if (heroRoot == null || !heroRoot.IsValid()) {
			return;
		}

		EventSystem.unsubscribe<EventAttributes.DeathAttribute>(heroRoot, animateDeath);
	}

	protected override void OnUpdate() {
		updateDeathAnimation();
	}

	protected override void OnPreRender() {
		applyDeathVisualState();
	}

	private void animateDeath(object[] args) {
		if (isAnimatingDeath) {
			return;
		}

		cacheVisualObjects();
		// Without a renderer or visual object there is nothing to animate, so the hero is removed
		// at once.
		if (spriteRenderer == null || visualObject == null || !visualObject.IsValid()) {
			destroyHeroRoot();
			return;
		}

		// Captures the pose and disables physics first, so nothing but applyDeathMotion moves the
		// root afterwards.
		freezeHeroSimulation();

		if (heroSpriteVisual != null) {
			heroSpriteVisual.Enabled = false;
		}

		isAnimatingDeath = true;
		phase = DeathAnimationPhase.Fall;
		deathElapsed = 0f;
		fadeElapsed = 0f;
		rotateProgress = 0f;
		colorProgress = 0f;
		fadeProgress = 0f;
		baseLocalRotation = visualObject.LocalRotation;
		setupDeathMotion();

		playDeathSpriteIfNeeded();
		applyDeathRenderSettings();
		// Applied immediately so the death state shows before the next update runs.
		applyDeathVisualState();
	}

	private void freezeHeroSimulation() {
		if (heroRoot == null || !heroRoot.IsValid()) {
			return;
		}

		frozenWorldPosition = heroRoot.WorldPosition;
		frozenWorldRotation = heroRoot.WorldRotation;

		var movements = heroRoot.Components.GetAll<RigidbodyMovement>(FindMode.EverythingInSelfAndDescendants);
		foreach (var movement in movements) {
			movement.Enabled = false;
		}

		var heroMovements = heroRoot.Components.GetAll<HeroMovement>(FindMode.EverythingInSelfAndDescendants);
		foreach (var movement in heroMovements) {
			movement.Enabled = false;
		}

		var weaponAttacks = heroRoot.Components.GetAll<MobWeaponAttack>(FindMode.EverythingInSelfAndDescendants);
		foreach (var attack in weaponAttacks) {
			attack.Enabled = false;
		}

		// Velocities are zeroed before the body is disabled, so it carries no residual motion.
		var rigidbodies = heroRoot.Components.GetAll<Rigidbody>(FindMode.EverythingInSelfAndDescendants);
		foreach (var rigidbody in rigidbodies) {
			rigidbody.Velocity = Vector3.Zero;
			rigidbody.AngularVelocity = Vector3.Zero;
			rigidbody.MotionEnabled = false;
			rigidbody.Enabled = false;
		}

		var colliders = heroRoot.Components.GetAll<Collider>(FindMode.EverythingInSelfAndDescendants);
		foreach (var collider in colliders) {
			collider.Enabled = false;
		}
	}

	private void setupDeathMotion() {
		// A random direction on the horizontal XY plane; height comes only from the jump.
		float angle = Sandbox.Game.Random.Float(0f, MathF.PI * 2f);
		knockbackDirection = new Vector3(MathF.Cos(angle), MathF.Sin(angle), 0f);

		knockbackDistanceActual = KnockbackDistance;
		if (RandomizeKnockbackDistance && KnockbackDistance > 0.01f) {
			float variation = MathF.Max(0f, KnockbackDistanceVariation);
			knockbackDistanceActual *= Sandbox.Game.Random.Float(1f - variation, 1f + variation);
		}
	}

	private void applyDeathMotion() {
		if (heroRoot == null || !heroRoot.IsValid()) {
			return;
		}

		float knockbackProgress = getPhaseProgress(deathElapsed, KnockbackDuration);
		// Quadratic ease-out: at progress 0.5 the hero has covered 0.75 of the distance.
		float ease = 1f - MathF.Pow(1f - knockbackProgress, 2f);

		Vector3 offset = knockbackDirection * knockbackDistanceActual * ease;
		float jumpOffset = getJumpOffset(deathElapsed);
		heroRoot.WorldPosition = frozenWorldPosition + offset + new Vector3(0f, 0f, jumpOffset);
		// Rotation is reset to the frozen value; only the visual child is pitched.
		heroRoot.WorldRotation = frozenWorldRotation;
	}

	private float getJumpOffset(float elapsed) {
		// The jump runs only within JumpDuration, as a sine arc peaking halfway: at 0.09 s of 0.18
		// s the offset equals JumpHeight.
		if (JumpHeight <= 0.01f || JumpDuration <= 0.001f || elapsed >= JumpDuration) {
			return 0f;
		}

		float progress = elapsed / JumpDuration;
		return JumpHeight * MathF.Sin(progress * MathF.PI);
	}

	private void cacheVisualObjects() {
		heroRoot ??= GameObject.Root ?? GameObject;

		heroSpriteVisual = heroRoot.Components.Get<HeroSpriteVisual>(FindMode.EverythingInSelfAndDescendants);
		// Falls back to the root when no HeroSpriteVisual exists, which then also receives the
		// pitch.
		visualObject = heroSpriteVisual?.GameObject ?? heroRoot;
		spriteRenderer = visualObject.Components.Get<SpriteRenderer>();
	}

	private void playDeathSpriteIfNeeded() {
		var deathSprite = heroSpriteVisual?.DeathSprite;
		if (deathSprite == null) {
			return;
		}

		spriteRenderer.Sprite = deathSprite;

		// Plays the death sprite's first animation and sets it as the starting one.
		var animation = deathSprite.GetAnimation(0);
		if (animation == null) {
			return;
		}

		spriteRenderer.StartingAnimationName = animation.Name;
		spriteRenderer.PlayAnimation(animation.Name);
	}

	private void updateDeathAnimation() {
		if (!isAnimatingDeath || spriteRenderer == null || visualObject == null || !visualObject.IsValid()) {
			return;
		}

		// Motion uses deathElapsed before it is incremented, so the first frame starts at zero
		// offset.
		applyDeathMotion();
		deathElapsed += Time.Delta;
		rotateProgress = getPhaseProgress(deathElapsed, RotateDuration);
		colorProgress = getPhaseProgress(deathElapsed, ColorApplyDuration);

		applyRotateAndGray(rotateProgress);

		if (phase == DeathAnimationPhase.Fall) {
			// Fall ends on rotation completion alone, even if colour is still ramping.
			if (rotateProgress >= 1f) {
				overlayStrengthAtFall = colorProgress * ColorOverlayOpacity;
				phase = DeathAnimationPhase.Fade;
			}

			return;
		}

		// Fade time starts counting only from the phase switch.
		fadeElapsed += Time.Delta;
		fadeProgress = getPhaseProgress(fadeElapsed, FadeDuration);
		applyFade(fadeProgress);

		if (fadeProgress >= 1f) {
			// Destroying the root also removes this component, ending the updates.
			destroyHeroRoot();
		}
	}

	private void applyDeathRenderSettings() {
		if (spriteRenderer == null) {
			return;
		}

		spriteRenderer.Lighting = false;
		spriteRenderer.Opaque = false;
		spriteRenderer.Shadows = false;
		spriteRenderer.AlphaCutoff = 0f;
	}

	private void applyDeathVisualState() {
		if (!isAnimatingDeath || spriteRenderer == null) {
			return;
		}

		applyDeathRenderSettings();

		// During Fall the overlay grows with colour progress; during Fade the sprite and overlay
		// alphas fall linearly to zero together.
		float overlayAlpha = colorProgress * ColorOverlayOpacity;
		float spriteAlpha = 1f;

		if (phase == DeathAnimationPhase.Fade) {
			overlayAlpha = overlayStrengthAtFall * (1f - fadeProgress);
			spriteAlpha = 1f - fadeProgress;
		}

		spriteRenderer.Color = Color.White.WithAlpha(spriteAlpha);
		spriteRenderer.OverlayColor = DeathGrayColor.WithAlpha(overlayAlpha);
	}

	/// <summary>
	/// Tiny durations return 1 instead of dividing by near zero; results are clamped to at most 1.
	/// </summary>
	private static float getPhaseProgress(float elapsed, float duration) {
		if (duration <= 0.001f) {
			return 1f;
		}

		return MathF.Min(1f, elapsed / duration);
	}

	private void applyRotateAndGray(float progress) {
		float pitch = DeathPitch * progress;
		visualObject.LocalRotation = baseLocalRotation * Rotation.From(new Angles(pitch, 0f, 0f));
	}

	private void applyFade(float progress) {
		// Holds the visual at the full death pitch throughout the fade.
		visualObject.LocalRotation = baseLocalRotation * Rotation.From(new Angles(DeathPitch, 0f, 0f));
	}

	private void destroyHeroRoot() {
		if (heroRoot == null || !heroRoot.IsValid()) {
			return;
		}

		heroRoot.Destroy();
	}

	/// <summary>
	/// Reports whether the death sequence has started; it stays true until the root is destroyed.
	/// </summary>
	public bool IsAnimatingDeath => isAnimatingDeath;
}
