/*
 * Spawns a burst of white billboard sprite particles around the hero's visual object when a damage
 * event reaches the hero root and the last attacker, or any of its ancestors, carries the
 * configured tag. While enabled, the component listens for DamageAttribute events on the hero
 * root. Each event first checks for a running death animation, then looks up the sprite visual and
 * Health again, and only then checks the attacker. Spawned particles go into one owned list.
 * OnUpdate moves them each frame under gravity with a linear fade, removes them when their
 * lifetime ends, and OnDestroy destroys any that remain.
 */
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Events;
using Sandbox.Rendering;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Events.EventAttributes;

namespace Sandbox.Main.Prefabs.Game.Hero.Visual.Animation;

/// ----------------------
/// HeroBossDamageVisual
/// - Показывает воронку из белых спрайтов, если урон был нанесён Босс.
/// ----------------------
public sealed class HeroBossDamageVisual : Component
{
	/// <summary>
	/// An empty or whitespace tag makes isBossAttacker return false for every attacker, so no
	/// particles ever spawn.
	/// </summary>
	[Property]
	[Title( "Тег атакующего босса" )]
	[DefaultValue( "boss" )]
	public string BossAttackerTag { get; set; } = "boss";

	[Property, Group( "Particles" ), Title( "Particle Sprite" )]
	public Sprite ParticleSprite { get; set; }

	[Property, Group( "Particles" ), Title( "Particle Count" )]
	[DefaultValue( 32 )]
	public int ParticleCount { get; set; } = 32;

	[Property, Group( "Particles" ), Title( "Particle Size" )]
	[DefaultValue( 20f )]
	public float ParticleSize { get; set; } = 20f;

	[Property, Group( "Particles" ), Title( "Spawn Radius" )]
	[DefaultValue( 280f )]
	public float SpawnRadius { get; set; } = 280f;

	[Property, Group( "Particles" ), Title( "Particle Speed" )]
	[DefaultValue( 380f )]
	public float ParticleSpeed { get; set; } = 380f;

	[Property, Group( "Particles" ), Title( "Particle Lifetime" )]
	[DefaultValue( 1f )]
	public float ParticleLifetime { get; set; } = 1f;

	[Property, Group( "Particles" ), Title( "Gravity" )]
	[DefaultValue( 450f )]
	public float ParticleGravity { get; set; } = 450f;

	GameObject heroRoot;
	GameObject visualObject;
	Health heroHealth;
	HeroSpriteVisual heroSpriteVisual;

	/// <summary>
	/// Particles leave this list only when their object is no longer valid, when their lifetime
	/// ends, or when the component is destroyed.
	/// </summary>
	readonly List<DamageParticle> particles = new();

	protected override void OnStart()
	{
		// Falls back to this component's own object when Root is null.
		heroRoot = GameObject.Root ?? GameObject;
		cacheVisualObjects();
	}

	protected override void OnEnabled()
	{
		if ( heroRoot == null )
			heroRoot = GameObject.Root ?? GameObject;

		// OnDisabled unsubscribes using the same root and handler, so the root resolved here must
		// stay the one used there.
		EventSystem.subscribe<DamageAttribute>( heroRoot, damageAnimate );
	}

	protected override void OnDisabled()
	{
		if ( heroRoot == null )
			heroRoot = GameObject.Root ?? GameObject;

		// If the root is already gone there is nothing to unsubscribe from.
		if ( heroRoot == null || !heroRoot.IsValid() )
			return;

		EventSystem.unsubscribe<DamageAttribute>( heroRoot, damageAnimate );
	}

	protected override void OnDestroy()
	{
		foreach ( var particle in particles )
		{
			if ( particle.GameObject != null && particle.GameObject.IsValid() )
				particle.GameObject.Destroy();
		}

		particles.Clear();
	}

	protected override void OnUpdate()
	{
		updateParticles();
	}

	private void damageAnimate( object[] args )
	{
		if ( isDeathAnimationActive() )
			return;

		// The sprite visual is looked up again on every hit, so one found later in the hierarchy
		// is picked up; Health is searched only while it is still null.
		cacheVisualObjects();

		if ( visualObject == null || !visualObject.IsValid() )
			return;

		// Without a Health component the attacker is null, and the check returns false.
		if ( !isBossAttacker( heroHealth?.LastAttacker ) )
			return;

		spawnParticles();
	}

	private void spawnParticles()
	{
		if ( ParticleSprite == null || ParticleCount <= 0 )
			return;

		var center = visualObject.WorldPosition;

		for ( var index = 0; index < ParticleCount; index++ )
		{
			// The same angle drives both the spawn offset and the velocity, so each particle moves
			// outward from the side it appears on.
			var angle = Sandbox.Game.Random.Float( 0f, MathF.PI * 2f );
			var localOffset = new Vector3(
				MathF.Cos( angle ) * Sandbox.Game.Random.Float( 0f, SpawnRadius ),
				MathF.Sin( angle ) * Sandbox.Game.Random.Float( 0f, SpawnRadius ),
				Sandbox.Game.Random.Float( -12f, 18f )
			);
			// The random z component tilts the direction upward before normalising. For example,
			// angle 0 with z 0.3 gives about (0.958, 0, 0.287); at speed 380 that is about 364
			// units/s outward and 109 units/s up.
			var velocity = new Vector3(
				MathF.Cos( angle ),
				MathF.Sin( angle ),
				Sandbox.Game.Random.Float( 0.1f, 0.65f )
			).Normal;

			// Each particle is its own scene object, not a child of the hero. It is destroyed only
			// through this list, when its lifetime ends or this component is destroyed.
			var particleObject = new GameObject( true, "HeroBossDamageParticle" );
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
				Velocity = velocity * ParticleSpeed * Sandbox.Game.Random.Float( 0.8f, 1.35f ),
				Elapsed = 0f,
				Lifetime = ParticleLifetime * Sandbox.Game.Random.Float( 0.85f, 1.2f )
			} );
		}
	}

	private void updateParticles()
	{
		// Walking backwards keeps RemoveAt from skipping the next entry.
		for ( var index = particles.Count - 1; index >= 0; index-- )
		{
			var particle = particles[index];

			if ( particle.GameObject == null || !particle.GameObject.IsValid() )
			{
				particles.RemoveAt( index );
				continue;
			}

			particle.Elapsed += Time.Delta;
			// Gravity lowers vertical speed by 450 units/s each second, so an upward speed of 109
			// peaks after about 0.24 s.
			particle.Velocity += new Vector3( 0f, 0f, -ParticleGravity * Time.Delta );
			particle.GameObject.WorldPosition += particle.Velocity * Time.Delta;

			// Alpha falls linearly from 1 to 0; halfway through a lifetime of 1 s it is 0.5.
			var lifeRatio = 1f - MathF.Min( 1f, particle.Elapsed / particle.Lifetime );
			particle.Renderer.Color = Color.White.WithAlpha( lifeRatio );

			if ( particle.Elapsed >= particle.Lifetime )
			{
				particle.GameObject.Destroy();
				particles.RemoveAt( index );
			}
		}
	}

	private void cacheVisualObjects()
	{
		if ( heroRoot == null )
			heroRoot = GameObject.Root ?? GameObject;

		if ( heroHealth == null )
			heroHealth = heroRoot.Components.Get<Health>( FindMode.EverythingInSelfAndDescendants );

		heroSpriteVisual = heroRoot.Components.Get<HeroSpriteVisual>( FindMode.EverythingInSelfAndDescendants );
		visualObject = heroSpriteVisual?.GameObject ?? heroRoot;
	}

	private bool isDeathAnimationActive()
	{
		if ( heroRoot == null || !heroRoot.IsValid() )
			return false;

		var deathVisual = heroRoot.Components.Get<HeroDeathVisual>( false );
		// While the root's HeroDeathVisual reports a death animation, hits produce no effect.
		return deathVisual != null && deathVisual.IsAnimatingDeath;
	}

	private bool isBossAttacker( GameObject attacker )
	{
		// Walks up the parent chain, so an attacker object nested under a tagged object also
		// counts as the boss.
		while ( attacker != null && attacker.IsValid() )
		{
			if ( !string.IsNullOrWhiteSpace( BossAttackerTag ) && attacker.Tags.Has( BossAttackerTag ) )
				return true;

			attacker = attacker.Parent;
		}

		return false;
	}

	/// <summary>
	/// A class rather than a struct, so changes made through the loop variable in updateParticles
	/// persist in the list.
	/// </summary>
	private sealed class DamageParticle
	{
		public GameObject GameObject;
		public SpriteRenderer Renderer;
		public Vector3 Velocity;
		public float Elapsed;
		public float Lifetime;
	}
}
