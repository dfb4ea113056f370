/*
 * On each damage event on the hero root, unless a death animation is running, restarts a colored
 * overlay flash on the hero's SpriteRenderer and spawns a small burst of fading sprite particles.
 * OnUpdate moves the particles and advances the flash timer. OnPreRender then writes the overlay
 * color from that timer, so the state computed during update is applied just before drawing. The
 * flash rises linearly to a peak alpha of FlashOpacity times FlashColor's alpha over the rise
 * time, then fades linearly to zero over the fade time. Once rise plus fade has passed, the
 * overlay is reset to transparent. Particle spawning and motion work as in the boss variant, with
 * smaller, shorter-lived defaults.
 */
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Events;
using Sandbox.Rendering;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Events.EventAttributes;

namespace Sandbox.Main.Prefabs.Game.Hero.Visual.Animation;

/// ----------------------
/// HeroDamageVisual
/// - При получении урона выполняет быстрый белый "всплеск" кадра героя.
/// - Влияние строго локально: анимация применяется только к sprite героя.
/// ----------------------
public sealed class HeroDamageVisual : Component
{
	[Property, Group( "Particles" ), Title( "Particle Sprite" )]
	public Sprite ParticleSprite { get; set; }

	[Property, Group( "Particles" ), Title( "Particle Count" )]
	[DefaultValue( 6 )]
	public int ParticleCount { get; set; } = 6;

	[Property, Group( "Particles" ), Title( "Particle Size" )]
	[DefaultValue( 18f )]
	public float ParticleSize { get; set; } = 18f;

	[Property, Group( "Particles" ), Title( "Spawn Radius" )]
	[DefaultValue( 24f )]
	public float SpawnRadius { get; set; } = 24f;

	[Property, Group( "Particles" ), Title( "Particle Speed" )]
	[DefaultValue( 220f )]
	public float ParticleSpeed { get; set; } = 220f;

	[Property, Group( "Particles" ), Title( "Particle Lifetime" )]
	[DefaultValue( 0.45f )]
	public float ParticleLifetime { get; set; } = 0.45f;

	[Property, Group( "Particles" ), Title( "Gravity" )]
	[DefaultValue( 320f )]
	public float ParticleGravity { get; set; } = 320f;

	/// <summary>
	/// Multiplied by FlashColor's alpha to give the peak: 0.65 × 1 = 0.65 with the defaults.
	/// </summary>
	[Property, Group( "Flash" ), Title( "White Overlay Opacity" ), Range( 0f, 1f )]
	[DefaultValue( 0.65f )]
	public float FlashOpacity { get; set; } = 0.65f;

	[Property, Group( "Flash" ), Title( "White Overlay Color" )]
	public Color FlashColor { get; set; } = Color.White;

	[Property, Group( "Flash" ), Title( "Flash Rise Duration" )]
	[DefaultValue( 0.03f )]
	public float FlashRiseDuration { get; set; } = 0.03f;

	[Property, Group( "Flash" ), Title( "Flash Fade Duration" )]
	[DefaultValue( 0.12f )]
	public float FlashFadeDuration { get; set; } = 0.12f;

	GameObject heroRoot;
	GameObject visualObject;
	HeroSpriteVisual heroSpriteVisual;
	SpriteRenderer spriteRenderer;

	/// <summary>
	/// Seconds since the last hit; it is only meaningful while isFlashing is true.
	/// </summary>
	float flashElapsed;
	bool isFlashing;

	readonly List<DamageParticle> particles = new();

	protected override void OnStart()
	{
		heroRoot = GameObject.Root ?? GameObject;
		cacheVisualObjects();
	}

	protected override void OnEnabled()
	{
		if ( heroRoot == null )
			heroRoot = GameObject.Root ?? GameObject;

		// Subscribed on the root so that damage dispatched on the hero root reaches this
		// component; OnDisabled unsubscribes with the same root and handler.
		EventSystem.subscribe<DamageAttribute>( heroRoot, damageAnimate );
	}

	protected override void OnDisabled()
	{
		if ( heroRoot == null )
			heroRoot = GameObject.Root ?? GameObject;

		if ( heroRoot == null || !heroRoot.IsValid() )
			return;

		EventSystem.unsubscribe<DamageAttribute>( heroRoot, damageAnimate );
	}

	protected override void OnDestroy()
	{
		foreach ( DamageParticle particle in particles )
		{
			if ( particle.GameObject != null && particle.GameObject.IsValid() )
				particle.GameObject.Destroy();
		}

		particles.Clear();
	}

	protected override void OnUpdate()
	{
		updateParticles();
		updateFlash();
	}

	protected override void OnPreRender()
	{
		// The overlay is applied here rather than in OnUpdate, using the timer that updateFlash
		// has already advanced this frame.
		applyFlashVisualState();
	}

	private void damageAnimate( object[] args )
	{
		if ( isDeathAnimationActive() )
			return;

		// The visual object and renderer are looked up again on every hit, so a sprite visual that
		// appears later is picked up.
		cacheVisualObjects();

		if ( visualObject == null || !visualObject.IsValid() )
			return;

		// A hit during a running flash resets the timer to zero, so the overlay drops and rises
		// again.
		startDamageAnimation();
		spawnParticles();
	}

	/// <summary>
	/// Запускает короткую вспышку. Каждый новый удар перезапускает таймер белизны.
	/// </summary>
	private void startDamageAnimation()
	{
		isFlashing = true;
		flashElapsed = 0f;
	}

	private void spawnParticles()
	{
		if ( ParticleSprite == null || ParticleCount <= 0 )
			return;

		var center = visualObject.WorldPosition;

		for ( var index = 0; index < ParticleCount; index++ )
		{
			// The shared angle makes each particle move outward from the side it spawned on, with
			// a random upward tilt before normalising.
			var angle = Sandbox.Game.Random.Float( 0f, MathF.PI * 2f );
			var localOffset = new Vector3(
				MathF.Cos( angle ) * Sandbox.Game.Random.Float( 0f, SpawnRadius ),
				MathF.Sin( angle ) * Sandbox.Game.Random.Float( 0f, SpawnRadius ),
				Sandbox.Game.Random.Float( -8f, 12f )
			);
			var velocity = new Vector3(
				MathF.Cos( angle ),
				MathF.Sin( angle ),
				Sandbox.Game.Random.Float( 0.15f, 0.55f )
			).Normal;

			var particleObject = new GameObject( true, "HeroDamageParticle" );
			particleObject.WorldPosition = center + localOffset;

			var renderer = particleObject.Components.Create<SpriteRenderer>();
			renderer.Sprite = ParticleSprite;
			renderer.Size = new Vector2( ParticleSize, ParticleSize );
			renderer.TextureFilter = FilterMode.Point;
			renderer.Billboard = SpriteRenderer.BillboardMode.CameraPlane;
			renderer.Lighting = false;
			renderer.Opaque = false;
			renderer.Shadows = false;

			particles.Add( new DamageParticle
			{
				GameObject = particleObject,
				Renderer = renderer,
				Velocity = velocity * ParticleSpeed * Sandbox.Game.Random.Float( 0.75f, 1.2f ),
				Elapsed = 0f,
				Lifetime = ParticleLifetime * Sandbox.Game.Random.Float( 0.8f, 1.15f )
			} );
		}
	}

	private void updateParticles()
	{
		// Iterates backwards so RemoveAt does not skip entries.
		for ( var index = particles.Count - 1; index >= 0; index-- )
		{
			var particle = particles[index];

			if ( particle.GameObject == null || !particle.GameObject.IsValid() )
			{
				particles.RemoveAt( index );
				continue;
			}

			particle.Elapsed += Time.Delta;
			particle.Velocity += new Vector3( 0f, 0f, -ParticleGravity * Time.Delta );
			particle.GameObject.WorldPosition += particle.Velocity * Time.Delta;

			// Alpha falls linearly to 0: at 0.225 s of a 0.45 s lifetime it is 0.5.
			var lifeRatio = 1f - MathF.Min( 1f, particle.Elapsed / particle.Lifetime );
			particle.Renderer.Color = Color.White.WithAlpha( lifeRatio );

			if ( particle.Elapsed >= particle.Lifetime )
			{
				particle.GameObject.Destroy();
				particles.RemoveAt( index );
			}
		}
	}

	private void updateFlash()
	{
		if ( !isFlashing )
			return;

		flashElapsed += Time.Delta;

		// With the defaults the flash stops at 0.03 + 0.12 = 0.15 s.
		if ( flashElapsed >= getFlashStopTime() )
			isFlashing = false;
	}

	private float getPeakOverlayAlpha()
	{
		return FlashOpacity * FlashColor.a;
	}

	/// <summary>
	/// Линейный подъём к пику за <see cref="FlashRiseDuration"/> и линейное затухание до нуля.
	/// При <see cref="FlashRiseDuration"/> == 0 — только затухание от пика за <see cref="FlashFadeDuration"/>.
	/// </summary>
	private float getFlashStrength( float elapsed )
	{
		var peak = getPeakOverlayAlpha();
		// A near-zero peak, from zero opacity or a transparent color, yields no overlay.
		if ( peak <= 0.001f )
			return 0f;

		// During the rise, for example at elapsed 0.015 with a rise of 0.03, strength is 0.5 ×
		// 0.65 = 0.325.
		if ( FlashRiseDuration > 0.001f && elapsed < FlashRiseDuration )
			return peak * MathF.Min( 1f, elapsed / FlashRiseDuration );

		// During the fade, elapsed 0.09 gives fadeElapsed 0.06, and 0.06 / 0.12 = 0.5, so strength
		// is again 0.325; it clamps to 0 once the fade time is reached.
		var fadeElapsed = MathF.Max( 0f, elapsed - FlashRiseDuration );
		// A near-zero fade duration turns the overlay off right after the rise.
		if ( FlashFadeDuration <= 0.001f )
			return 0f;

		return peak * (1f - MathF.Min( 1f, fadeElapsed / FlashFadeDuration ));
	}

	private float getFlashStopTime()
	{
		return FlashRiseDuration + FlashFadeDuration;
	}

	private void applyFlashVisualState()
	{
		if ( spriteRenderer == null )
			return;

		if ( !isFlashing )
		{
			// While idle the overlay alpha is forced to zero every frame, so the flash never stays
			// stuck partway through the fade.
			spriteRenderer.OverlayColor = Color.White.WithAlpha( 0f );
			return;
		}

		var flashStrength = getFlashStrength( flashElapsed );
		// RGB comes from FlashColor, and its alpha is replaced by the computed strength.
		spriteRenderer.OverlayColor = new Color( FlashColor.r, FlashColor.g, FlashColor.b, flashStrength );
	}

	private void cacheVisualObjects()
	{
		if ( heroRoot == null )
			heroRoot = GameObject.Root ?? GameObject;

		heroSpriteVisual = heroRoot.Components.Get<HeroSpriteVisual>( FindMode.EverythingInSelfAndDescendants );
		visualObject = heroSpriteVisual?.GameObject ?? heroRoot;
		// Only the visual object's own SpriteRenderer is used; if it has none, the flash is
		// skipped but particles still spawn.
		spriteRenderer = visualObject.Components.Get<SpriteRenderer>();
	}

	private bool isDeathAnimationActive()
	{
		if ( heroRoot == null || !heroRoot.IsValid() )
			return false;

		var deathVisual = heroRoot.Components.Get<HeroDeathVisual>( false );
		return deathVisual != null && deathVisual.IsAnimatingDeath;
	}

	private sealed class DamageParticle
	{
		public GameObject GameObject;
		public SpriteRenderer Renderer;
		public Vector3 Velocity;
		public float Elapsed;
		public float Lifetime;
	}
}
