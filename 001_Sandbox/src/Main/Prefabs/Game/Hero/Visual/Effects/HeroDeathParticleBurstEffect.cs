/*
 * Plays a one-shot sprite burst that cleans up after itself. A caller creates this component and
 * calls burst once; that spawns one billboard GameObject per particle. Each frame the update step
 * pulls particles down by gravity, moves them, fades and shrinks them, and destroys them when
 * their lifetime ends. Once the burst has run and no particles are left, the effect destroys its
 * own GameObject.
 */
using Sandbox.Rendering;
using System;
using System.Collections.Generic;

namespace Sandbox.Main.Prefabs.Game.Hero.Visual.Effects;

public sealed class HeroDeathParticleBurstEffect : Component
{
	private readonly List<BurstParticle> particles = new();
	private float particleGravity;
	/// <summary>
	/// Set only by burst. Until then OnUpdate never destroys the host, even with an empty particle
	/// list.
	/// </summary>
	private bool burstDone;

	protected override void OnUpdate()
	{
		updateParticles();

		// A burst whose particles have all expired, or one that spawned none, removes the host
		// object here.
		if ( burstDone && particles.Count == 0 )
		{
			GameObject.Destroy();
		}
	}

	/// <summary> Creates a circular burst of sprite particles. </summary>
	public void burst( Vector3 origin, IReadOnlyList<Sprite> sprites, int count, float sizeMin, float sizeMax, float speedMin, float speedMax, float lifetimeMin, float lifetimeMax, float gravity, float spawnRadius )
	{
		particleGravity = gravity;
		// With no sprites or a count of zero or less, nothing is spawned, and the host is
		// destroyed on the next update.
		if ( sprites == null || sprites.Count == 0 || count <= 0 )
		{
			burstDone = true;
			return;
		}

		for ( int i = 0; i < count; i++ )
		{
			spawnParticle( origin, sprites, sizeMin, sizeMax, speedMin, speedMax, lifetimeMin, lifetimeMax, spawnRadius );
		}

		burstDone = true;
	}

	/// <summary> Creates one temporary billboard sprite particle. </summary>
	private void spawnParticle( Vector3 origin, IReadOnlyList<Sprite> sprites, float sizeMin, float sizeMax, float speedMin, float speedMax, float lifetimeMin, float lifetimeMax, float spawnRadius )
	{
		// A null entry in the list skips this particle, so fewer than count may appear.
		Sprite sprite = sprites[Sandbox.Game.Random.Int( 0, sprites.Count - 1 )];
		if ( sprite == null )
		{
			return;
		}

		float spawnAngle = Sandbox.Game.Random.Float( 0f, MathF.PI * 2f );
		Vector3 localOffset = new Vector3(
			MathF.Cos( spawnAngle ) * Sandbox.Game.Random.Float( 0f, spawnRadius ),
			MathF.Sin( spawnAngle ) * Sandbox.Game.Random.Float( 0f, spawnRadius ),
			Sandbox.Game.Random.Float( -6f, 18f ) );

		float angle = Sandbox.Game.Random.Float( 0f, MathF.PI * 2f );
		// Z is drawn from -0.35 to 1.1 before normalizing, so most particles start out moving
		// upward.
		Vector3 direction = new Vector3( MathF.Cos( angle ), MathF.Sin( angle ), Sandbox.Game.Random.Float( -0.35f, 1.1f ) ).Normal;
		float size = Sandbox.Game.Random.Float( sizeMin, sizeMax );
		GameObject particleObject = new GameObject( true, "HeroDeathParticle" );
		particleObject.WorldPosition = origin + localOffset;

		SpriteRenderer renderer = particleObject.Components.Create<SpriteRenderer>();
		renderer.Sprite = sprite;
		renderer.Size = new Vector2( size, size );
		renderer.TextureFilter = FilterMode.Point;
		renderer.Billboard = SpriteRenderer.BillboardMode.Always;
		renderer.Lighting = false;
		renderer.Opaque = false;
		renderer.Shadows = false;

		// Lifetime is at least 0.05 seconds, so the divide in updateParticles never uses zero.
		particles.Add( new BurstParticle
		{
			GameObject = particleObject,
			Renderer = renderer,
			Velocity = direction * Sandbox.Game.Random.Float( speedMin, speedMax ),
			BaseSize = size,
			Elapsed = 0f,
			Lifetime = MathF.Max( 0.05f, Sandbox.Game.Random.Float( lifetimeMin, lifetimeMax ) )
		} );
	}

	/// <summary> Moves and fades all active burst particles. </summary>
	private void updateParticles()
	{
		// The loop runs backwards so RemoveAt does not shift entries that are still to be visited.
		for ( int i = particles.Count - 1; i >= 0; i-- )
		{
			BurstParticle particle = particles[i];
			if ( particle.GameObject == null || !particle.GameObject.IsValid() )
			{
				particles.RemoveAt( i );
				continue;
			}

			particle.Elapsed += Time.Delta;
			particle.Velocity += new Vector3( 0f, 0f, -particleGravity ) * Time.Delta;
			particle.GameObject.WorldPosition += particle.Velocity * Time.Delta;

			// Halfway through a 1-second life, normalized is 0.5, so alpha is 0.5 and scale is
			// 0.7. At the end the particle is at 40% of its base size.
			float normalized = MathF.Min( 1f, particle.Elapsed / particle.Lifetime );
			particle.Renderer.Color = Color.White.WithAlpha( 1f - normalized );
			float scale = 1f - 0.6f * normalized;
			particle.Renderer.Size = new Vector2( particle.BaseSize * scale, particle.BaseSize * scale );

			if ( particle.Elapsed >= particle.Lifetime )
			{
				particle.GameObject.Destroy();
				particles.RemoveAt( i );
			}
		}
	}

	private sealed class BurstParticle
	{
		public GameObject GameObject;
		public SpriteRenderer Renderer;
		public Vector3 Velocity;
		public float BaseSize;
		public float Elapsed;
		public float Lifetime;
	}
}
