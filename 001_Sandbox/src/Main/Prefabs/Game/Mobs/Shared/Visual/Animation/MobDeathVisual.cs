/*
 * Plays a mob's death when a DeathAttribute event arrives on this object, then destroys the mob's
 * root. animateDeath caches the sprite objects, switches off movement, AI, attacks, rigidbodies
 * and colliders in the whole hierarchy, rolls a random knockback and starts the Fall phase. Each
 * update advances one elapsed clock, moves the root along the knockback and jump arc, and pitches
 * the sprite. When the pitch completes, Fade begins, and the end of Fade destroys the root.
 * Pre-render writes tint, gray overlay and alpha from the progress values that update stores in
 * shared fields.
 */
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Events;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Events.EventAttributes;
using Sandbox.Main.Prefabs.Game.Mobs.Shared.BusinessLogic;

namespace Sandbox.Main.Prefabs.Game.Mobs.Shared.Visual.Animation;

public sealed class MobDeathVisual : Component, Component.IUpdateSubscriber, Component.IPreRenderSubscriber
{
	[Property, Title("Rotate Duration"), DefaultValue(0.3f)]
	public float RotateDuration { get; set; } = 0.3f;

	[Property, Title("Fade Duration"), DefaultValue(0.4f)]
	public float FadeDuration { get; set; } = 0.4f;

	[Property, Title("Death Pitch (X)"), DefaultValue(90f)]
	public float DeathPitch { get; set; } = 90f;

	[Property, Title("Color Apply Duration"), DefaultValue(0.35f)]
	public float ColorApplyDuration { get; set; } = 0.35f;

	/// <summary>
	/// This is the peak overlay alpha during Fall, scaled by color progress: halfway through a 0.35
	/// s color phase gives 0.5 * 0.55 = 0.275.
	/// </summary>
	[Property, Title("Color Overlay Opacity"), Range(0f, 1f), DefaultValue(0.55f)]
	public float ColorOverlayOpacity { get; set; } = 0.55f;

	[Property, Title("Death Gray Color")]
	public Color DeathGrayColor { get; set; } = Color.Gray;

	/// <summary>
	/// Jump приказа: сдвиг по Z от замороженной позиции на заданную высоту за фиксированное время.
	/// </summary>
	[Property, Group("Death Motion"), Title("Jump Height"), DefaultValue(10f)]
	public float JumpHeight { get; set; } = 10f;

	[Property, Group("Death Motion"), Title("Jump Duration"), DefaultValue(0.18f)]
	public float JumpDuration { get; set; } = 0.18f;

	[Property, Group("Death Motion"), Title("Knockback Distance"), DefaultValue(32f)]
	public float KnockbackDistance { get; set; } = 32f;

	[Property, Group("Death Motion"), Title("Knockback Duration"), DefaultValue(0.35f)]
	public float KnockbackDuration { get; set; } = 0.35f;

	[Property, Group("Death Motion"), Title("Randomize Knockback Distance"), DefaultValue(true)]
	public bool RandomizeKnockbackDistance { get; set; } = true;

	/// <summary>
	/// This is a fraction either side of the distance: with 0.35 and 32 units, the actual knockback
	/// is drawn from 22.4 to 43.2. Negative values are treated as 0.
	/// </summary>
	[Property, Group("Death Motion"), Title("Knockback Distance Variation"), DefaultValue(0.35f), Range(0f, 1f)]
	public float KnockbackDistanceVariation { get; set; } = 0.35f;

	public bool IsAnimatingDeath => isAnimatingDeath;

	private GameObject mobRoot;
	private GameObject visualObject;
	private MobSpriteVisual mobSpriteVisual;
	private SpriteRenderer spriteRenderer;
	/// <summary>
	/// This is the sprite's local rotation at death, and every pitch is applied on top of it, so
	/// the tilt is relative to the original pose.
	/// </summary>
	private Rotation baseLocalRotation;
	/// <summary>
	/// This is the root transform captured at death. Motion offsets are added to it fresh each
	/// frame rather than accumulated.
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
	/// This is the overlay opacity reached when Fall ends. Fade scales it down to zero along with
	/// alpha.
	/// </summary>
	private float overlayStrengthAtFall;
	private bool isAnimatingDeath;

	protected override void OnStart()
	{
		mobRoot = GameObject.Root ?? GameObject;
		cacheVisualObjects();
	}

	protected override void OnEnabled()
	{
		EventSystem.subscribe<DeathAttribute>( GameObject, animateDeath );
	}

	protected override void OnDisabled()
	{
		EventSystem.unsubscribe<DeathAttribute>( GameObject, animateDeath );
	}

	protected override void OnUpdate()
	{
		updateDeathAnimation();
	}

	protected override void OnPreRender()
	{
		applyDeathVisualState();
	}

	private void animateDeath( object[] args )
	{
		// A repeated death event is ignored, so the timers and frozen transform are not reset
		// mid-animation.
		if ( isAnimatingDeath )
			return;

		cacheVisualObjects();

		// Without a renderer or a valid visual object there is nothing to animate, so the mob is
		// removed at once.
		if ( spriteRenderer is null || visualObject is null || !visualObject.IsValid() )
		{
			destroyMobRoot();
			return;
		}

		freezeMobSimulation();

		// Disabled so that component stops running its own updates while the death sprite plays.
		if ( mobSpriteVisual is not null )
			mobSpriteVisual.Enabled = false;

		isAnimatingDeath = true;
		phase = DeathAnimationPhase.Fall;
		deathElapsed = 0f;
		fadeElapsed = 0f;
		rotateProgress = 0f;
		colorProgress = 0f;
		fadeProgress = 0f;
		// Captured before any pitch is applied, because later frames rotate relative to it.
		baseLocalRotation = visualObject.LocalRotation;

		setupDeathMotion();
		playDeathSpriteIfNeeded();
		applyDeathRenderSettings();
		// Applied at once so the very next rendered frame already shows the death render state.
		applyDeathVisualState();
	}

	private void freezeMobSimulation()
	{
		if ( mobRoot is null || !mobRoot.IsValid() )
			return;

		// Read before the rigidbodies are disabled, so the anchor is the mob's last simulated
		// position.
		frozenWorldPosition = mobRoot.WorldPosition;
		frozenWorldRotation = mobRoot.WorldRotation;

		foreach ( var movement in mobRoot.Components.GetAll<RigidbodyMovement>( FindMode.EverythingInSelfAndDescendants ) )
			movement.Enabled = false;

		foreach ( var mob in mobRoot.Components.GetAll<Mob>( FindMode.EverythingInSelfAndDescendants ) )
			mob.Enabled = false;

		foreach ( var attack in mobRoot.Components.GetAll<Attack>( FindMode.EverythingInSelfAndDescendants ) )
			attack.Enabled = false;

		foreach ( var attack in mobRoot.Components.GetAll<MobWeaponAttack>( FindMode.EverythingInSelfAndDescendants ) )
			attack.Enabled = false;

		foreach ( var body in mobRoot.Components.GetAll<Rigidbody>( FindMode.EverythingInSelfAndDescendants ) )
		{
			body.Velocity = Vector3.Zero;
			body.AngularVelocity = Vector3.Zero;
			body.MotionEnabled = false;
			body.Enabled = false;
		}

		foreach ( var collider in mobRoot.Components.GetAll<Collider>( FindMode.EverythingInSelfAndDescendants ) )
			collider.Enabled = false;
	}

	private void setupDeathMotion()
	{
		// The angle is uniform around the circle, and Z is 0, so the knockback stays horizontal
		// and vertical motion comes only from the jump.
		var angle = Sandbox.Game.Random.Float( 0f, MathF.PI * 2f );
		knockbackDirection = new Vector3( MathF.Cos( angle ), MathF.Sin( angle ), 0f );
		knockbackDistanceActual = KnockbackDistance;

		// Near-zero distances skip the random roll, keeping knockbackDistanceActual exactly as
		// configured.
		if ( RandomizeKnockbackDistance && KnockbackDistance > 0.01f )
		{
			var variation = MathF.Max( 0f, KnockbackDistanceVariation );
			knockbackDistanceActual *= Sandbox.Game.Random.Float( 1f - variation, 1f + variation );
		}
	}

	private void applyDeathMotion()
	{
		if ( mobRoot is null || !mobRoot.IsValid() )
			return;

		var knockbackProgress = getPhaseProgress( deathElapsed, KnockbackDuration );
		// This is a quadratic ease-out. At progress 0.5, ease = 1 - 0.25 = 0.75, so 24 of 32 units
		// are covered halfway through.
		var ease = 1f - MathF.Pow( 1f - knockbackProgress, 2f );
		var offset = knockbackDirection * knockbackDistanceActual * ease;
		var jumpZ = getJumpOffset( deathElapsed );

		mobRoot.WorldPosition = frozenWorldPosition + offset + new Vector3( 0f, 0f, jumpZ );
		// The rotation is rewritten every frame, so the root keeps its orientation from the moment
		// of death.
		mobRoot.WorldRotation = frozenWorldRotation;
	}

	/// <summary>
	/// +jumpHeight за Jump Duration от начала, затем 0. Синус даёт плавный подъём и спуск.
	/// </summary>
	private float getJumpOffset( float elapsed )
	{
		// Example: at 0.09 s of 0.18, sin(pi/2) = 1 gives the full 10 units. From 0.18 s on, the
		// offset stays 0.
		if ( JumpHeight <= 0.01f || JumpDuration <= 0.001f || elapsed >= JumpDuration )
			return 0f;

		return JumpHeight * MathF.Sin( elapsed / JumpDuration * MathF.PI );
	}

	private void enforceFrozenTransform()
	{
		applyDeathMotion();
	}

	private void cacheVisualObjects()
	{
		if ( mobRoot is null )
			mobRoot = GameObject.Root ?? GameObject;

		mobSpriteVisual = mobRoot.Components.Get<MobSpriteVisual>( FindMode.EverythingInSelfAndDescendants );
		// When no MobSpriteVisual exists, the root itself is treated as the visual object.
		visualObject = mobSpriteVisual?.GameObject ?? mobRoot;
		spriteRenderer = visualObject.Components.Get<SpriteRenderer>( false );
	}

	private void playDeathSpriteIfNeeded()
	{
		var deathSprite = mobSpriteVisual?.DeathSprite;
		if ( deathSprite is null )
			return;

		spriteRenderer.Sprite = deathSprite;

		// Only the first animation of the death sprite is played. If it has none, the sprite is
		// swapped but no animation is started.
		var animation = deathSprite.GetAnimation( 0 );
		if ( animation is null )
			return;

		spriteRenderer.StartingAnimationName = animation.Name;
		spriteRenderer.PlayAnimation( animation.Name );
	}

	private void updateDeathAnimation()
	{
		if ( !isAnimatingDeath || spriteRenderer is null || visualObject is null || !visualObject.IsValid() )
			return;

		// Motion is applied before the delta is added, so the position uses the previous frame's
		// elapsed time.
		enforceFrozenTransform();
		deathElapsed += Time.Delta;

		// Rotation and color share one clock, so either can finish first.
		rotateProgress = getPhaseProgress( deathElapsed, RotateDuration );
		colorProgress = getPhaseProgress( deathElapsed, ColorApplyDuration );
		applyRotateAndGray( rotateProgress );

		if ( phase == DeathAnimationPhase.Fall )
		{
			// The phase switch waits only for rotation. If color is slower, the overlay is frozen
			// partway: 0.3 / 0.35 * 0.55 ≈ 0.47.
			if ( rotateProgress >= 1f )
			{
				overlayStrengthAtFall = colorProgress * ColorOverlayOpacity;
				phase = DeathAnimationPhase.Fade;
			}

			// Fade time starts counting on the next update.
			return;
		}

		fadeElapsed += Time.Delta;
		fadeProgress = getPhaseProgress( fadeElapsed, FadeDuration );
		applyFade( fadeProgress );

		if ( fadeProgress >= 1f )
			destroyMobRoot();
	}

	private void applyDeathRenderSettings()
	{
		if ( spriteRenderer is null )
			return;

		spriteRenderer.Lighting = false;
		spriteRenderer.Opaque = false;
		spriteRenderer.Shadows = false;
		spriteRenderer.AlphaCutoff = 0f;
	}

	private void applyDeathVisualState()
	{
		if ( !isAnimatingDeath || spriteRenderer is null )
			return;

		// These settings are re-applied every frame before rendering, so they stay in force
		// through the whole animation.
		applyDeathRenderSettings();

		var overlayOpacity = colorProgress * ColorOverlayOpacity;
		var alpha = 1f;

		if ( phase == DeathAnimationPhase.Fade )
		{
			// During Fade, the overlay and alpha fall linearly to zero together.
			overlayOpacity = overlayStrengthAtFall * (1f - fadeProgress);
			alpha = 1f - fadeProgress;
		}

		spriteRenderer.Color = Color.White.WithAlpha( alpha );
		spriteRenderer.OverlayColor = DeathGrayColor.WithAlpha( overlayOpacity );
	}

	private static float getPhaseProgress( float elapsed, float duration )
	{
		// A near-zero duration completes its phase on the first update and avoids dividing by
		// zero.
		if ( duration <= 0.001f )
			return 1f;

		return MathF.Min( 1f, elapsed / duration );
	}

	private void applyRotateAndGray( float progress )
	{
		// Pitch is linear in progress: 0.15 s into a 0.3 s rotation gives 45 degrees.
		var pitch = DeathPitch * progress;
		visualObject.LocalRotation = baseLocalRotation * Rotation.From( new Angles( pitch, 0f, 0f ) );
	}

	private void applyFade( float progress )
	{
		// This holds the full death pitch for the whole of Fade.
		visualObject.LocalRotation = baseLocalRotation * Rotation.From( new Angles( DeathPitch, 0f, 0f ) );
	}

	private void destroyMobRoot()
	{
		if ( mobRoot is null || !mobRoot.IsValid() )
			return;

		// Destroying the root removes this component with it, which ends the animation.
		mobRoot.Destroy();
	}

	private enum DeathAnimationPhase
	{
		Fall,
		Fade
	}
}
