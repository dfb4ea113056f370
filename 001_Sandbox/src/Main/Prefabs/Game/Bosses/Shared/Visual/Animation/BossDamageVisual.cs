/*
 * Answers each damage event on the boss root with a brief colored overlay flash on the boss sprite
 * and a burst of sprite particles that fly out, fall and fade. The event handler resolves the
 * sprite renderer and starts both effects. OnUpdate moves the particles and advances the flash
 * timer. OnPreRender turns that timer into the overlay color. The flash state is shared between
 * the update and pre-render steps, and the particles stay in a list owned by this component until
 * they expire or it is destroyed.
 */
using Sandbox;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Events;

namespace Sandbox.Main.Prefabs.Game.Bosses.Shared.Visual.Animation;

public sealed class BossDamageVisual : Component
{
	[Property, Group( "Particles" ), Title( "Particle Sprite" )]
	public Sprite ParticleSprite { get; set; }

	[Property, Group( "Particles" ), Title( "Particle Count" ), DefaultValue( 6 )]
	public int ParticleCount { get; set; } = 6;

	[Property, Group( "Particles" ), Title( "Particle Size" ), DefaultValue( 18f )]
	public float ParticleSize { get; set; } = 18f;

	[Property, Group( "Particles" ), Title( "Spawn Radius" ), DefaultValue( 24f )]
	public float SpawnRadius { get; set; } = 24f;

	[Property, Group( "Particles" ), Title( "Particle Speed" ), DefaultValue( 220f )]
	public float ParticleSpeed { get; set; } = 220f;

	[Property, Group( "Particles" ), Title( "Particle Lifetime" ), DefaultValue( 0.45f )]
	public float ParticleLifetime { get; set; } = 0.45f;

	[Property, Group( "Particles" ), Title( "Gravity" ), DefaultValue( 320f )]
	public float ParticleGravity { get; set; } = 320f;

	[Property, Group( "Flash" ), Title( "White Overlay Opacity" ), Range( 0f, 1f ), DefaultValue( 0.65f )]
	public float FlashOpacity { get; set; } = 0.65f;

	[Property, Group( "Flash" ), Title( "White Overlay Color" )]
	public Color FlashColor { get; set; } = Color.White;

	[Property, Group( "Flash" ), Title( "Flash Rise Duration" ), DefaultValue( 0.03f )]
	public float FlashRiseDuration { get; set; } = 0.03f;

	[Property, Group( "Flash" ), Title( "Flash Fade Duration" ), DefaultValue( 0.12f )]
	public float FlashFadeDuration { get; set; } = 0.12f;

	private GameObject bossRoot;
	private GameObject visualObject;
	private BossSpriteVisual bossSpriteVisual;
	private SpriteRenderer spriteRenderer;

	/// <summary>
	/// These particles are separate scene objects, and this list is the only record of them, so
	/// updateParticles and OnDestroy rely on it to destroy each one.
	/// </summary>
	private readonly List<DamageParticle> particles = new();
	private float flashElapsed;
	private bool isFlashing;

	private sealed class DamageParticle
	{
		public GameObject GameObject;
		public SpriteRenderer Renderer;
		public Vector3 Velocity;
		public float Elapsed;
		public float Lifetime;
	}

	protected override void OnStart()
	{
		bossRoot = GameObject.Root ?? GameObject;
		cacheVisualObjects();
	}

	protected override void OnEnabled()
	{
		// If OnEnabled runs before OnStart, the root is resolved here so the subscription and the
		// later unsubscribe use the same object.
		if ( bossRoot == null )
			bossRoot = GameObject.Root ?? GameObject;

		EventSystem.subscribe<Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Events.EventAttributes.DamageAttribute>( bossRoot, damageAnimate );
	}

	protected override void OnDisabled()
	{
		if ( bossRoot == null )
			bossRoot = GameObject.Root ?? GameObject;

		if ( bossRoot == null || !bossRoot.IsValid() )
			return;

		EventSystem.unsubscribe<Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Events.EventAttributes.DamageAttribute>( bossRoot, damageAnimate );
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
		applyFlashVisualState();
	}

	private void damageAnimate( object[] args )
	{
		// Damage taken while the death animation plays produces neither a flash nor particles.
		if ( isDeathAnimationActive() )
			return;

		// The visual objects are resolved again on every hit, so a sprite visual added after start
		// is picked up. When no BossSpriteVisual exists, the root itself is used.
		cacheVisualObjects();

		if ( visualObject == null || !visualObject.IsValid() )
			return;

		startDamageAnimation();
		spawnParticles();
	}

	private void startDamageAnimation()
	{
		isFlashing = true;
		flashElapsed = 0f;
	}

	private void spawnParticles()
	{
		if ( ParticleSprite == null || ParticleCount <= 0 )
			return;

		Vector3 center = visualObject.WorldPosition;

		for ( int i = 0; i < ParticleCount; i++ )
		{
			// The offset and the direction share one angle, so each particle starts on the side it
			// flies toward. The spawn height varies from -8 to 12.
			float angle = Sandbox.Game.Random.Float( 0f, MathF.PI * 2f );
			Vector3 spawnOffset = new Vector3(
				MathF.Cos( angle ) * Sandbox.Game.Random.Float( 0f, SpawnRadius ),
				MathF.Sin( angle ) * Sandbox.Game.Random.Float( 0f, SpawnRadius ),
				Sandbox.Game.Random.Float( -8f, 12f )
			);

			// The z component of 0.15 to 0.55 before normalizing makes every particle start rising
			// before gravity pulls it down.
			Vector3 direction = new Vector3(
				MathF.Cos( angle ),
				MathF.Sin( angle ),
				Sandbox.Game.Random.Float( 0.15f, 0.55f )
			).Normal;

			GameObject particleObject = new GameObject( true, "BossDamageParticle" );
			particleObject.WorldPosition = center + spawnOffset;

			SpriteRenderer particleRenderer = particleObject.Components.Create<SpriteRenderer>();
			particleRenderer.Sprite = ParticleSprite;
			particleRenderer.Size = new Vector2( ParticleSize, ParticleSize );
			particleRenderer.TextureFilter = Sandbox.Rendering.FilterMode.Point;
			particleRenderer.Billboard = SpriteRenderer.BillboardMode.Always;
			particleRenderer.Lighting = false;
			particleRenderer.Opaque = false;
			particleRenderer.Shadows = false;

			// Speed is scaled by 0.75 to 1.2 and lifetime by 0.8 to 1.15. With the defaults, speed
			// is 165 to 264 units per second and lifetime is 0.36 to about 0.52 seconds.
			particles.Add( new DamageParticle
			{
				GameObject = particleObject,
				Renderer = particleRenderer,
				Velocity = direction * ParticleSpeed * Sandbox.Game.Random.Float( 0.75f, 1.2f ),
				Elapsed = 0f,
				Lifetime = ParticleLifetime * Sandbox.Game.Random.Float( 0.8f, 1.15f )
			} );
		}
	}

	private void updateParticles()
	{
		// The loop runs backwards so that RemoveAt does not skip the entry after a removed one.
		for ( int index = particles.Count - 1; index >= 0; index-- )
		{
			DamageParticle particle = particles[index];

			if ( particle.GameObject == null || !particle.GameObject.IsValid() )
			{
				particles.RemoveAt( index );
				continue;
			}

			particle.Elapsed += Time.Delta;
			// Gravity changes the velocity before the position is moved, so each frame's step
			// already includes that frame's fall.
			particle.Velocity += new Vector3( 0f, 0f, -ParticleGravity * Time.Delta );
			particle.GameObject.WorldPosition += particle.Velocity * Time.Delta;

			// Alpha falls linearly from 1 to 0. For example, 0.2 s into a 0.4 s lifetime gives an
			// alpha of 0.5.
			float fade = 1f - MathF.Min( 1f, particle.Elapsed / particle.Lifetime );
			particle.Renderer.Color = Color.White.WithAlpha( fade );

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

		// After rise plus fade have elapsed, applyFlashVisualState clears the overlay on the next
		// render.
		if ( flashElapsed >= getFlashStopTime() )
			isFlashing = false;
	}

	private float getPeakOverlayAlpha()
	{
		return FlashOpacity * FlashColor.a;
	}

	/// <summary>
	/// Strength ramps linearly from 0 to the peak over the rise, then falls linearly to 0 over the
	/// fade. With the defaults the peak is 0.65: at 0.015 s the strength is 0.325, and at 0.09 s
	/// fadeStart is 0.06, half of 0.12, giving 0.325 again.
	/// </summary>
	private float getFlashStrength( float elapsed )
	{
		float peakAlpha = getPeakOverlayAlpha();
		if ( peakAlpha <= 0.001f )
			return 0f;

		// A rise of 0.001 or less skips the ramp, so the flash starts at full peak.
		if ( FlashRiseDuration > 0.001f && elapsed < FlashRiseDuration )
			return peakAlpha * MathF.Min( 1f, elapsed / FlashRiseDuration );

		float fadeStart = MathF.Max( 0f, elapsed - FlashRiseDuration );
		// A fade of 0.001 or less drops the flash straight to zero after the rise instead of
		// dividing by it.
		if ( FlashFadeDuration <= 0.001f )
			return 0f;

		return peakAlpha * (1f - MathF.Min( 1f, fadeStart / FlashFadeDuration ));
	}

	private float getFlashStopTime()
	{
		return FlashRiseDuration + FlashFadeDuration;
	}

	private void applyFlashVisualState()
	{
		// When the visual object has no SpriteRenderer, there is nothing to tint.
		if ( spriteRenderer == null )
			return;

		if ( !isFlashing )
		{
			spriteRenderer.OverlayColor = Color.White.WithAlpha( 0f );
			return;
		}

		float flashStrength = getFlashStrength( flashElapsed );
		// The overlay keeps FlashColor's RGB but uses the computed strength as alpha, and the peak
		// of that strength already includes FlashColor.a.
		spriteRenderer.OverlayColor = new Color( FlashColor.r, FlashColor.g, FlashColor.b, flashStrength );
	}

	private void cacheVisualObjects()
	{
		if ( bossRoot == null )
			bossRoot = GameObject.Root ?? GameObject;

		// The search covers the root and all of its descendants.
		bossSpriteVisual = bossRoot.Components.Get<BossSpriteVisual>( FindMode.EverythingInSelfAndDescendants );
		visualObject = bossSpriteVisual?.GameObject ?? bossRoot;
		spriteRenderer = visualObject.Components.Get<SpriteRenderer>();
	}

	private bool isDeathAnimationActive()
	{
		if ( bossRoot == null || !bossRoot.IsValid() )
			return false;

		// Only the root itself is checked for BossDeathVisual, not its descendants.
		BossDeathVisual deathVisual = bossRoot.Components.Get<BossDeathVisual>();
		return deathVisual != null && deathVisual.IsAnimatingDeath;
	}
}
