/*
 * Turns the hero's first death event into a particle burst. The component subscribes to
 * DeathAttribute on the hero's root object while enabled. On the first event it spawns a separate
 * GameObject carrying HeroDeathParticleBurstEffect, positioned at the hero sprite. It then hands
 * all inspector settings to that effect's burst method.
 */
using Sandbox.Main.Prefabs.Game.Hero.Visual.Animation;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Events;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Events.EventAttributes;
using Sandbox.Rendering;
using System;
using System.Collections.Generic;

namespace Sandbox.Main.Prefabs.Game.Hero.Visual.Effects;

[Title( "Hero Death Particles" ), Category( "Hero" )]
public sealed class HeroDeathParticlesVisual : Component
{
	[Property, Title( "Particle Sprites" ), Group( "Particles" )] public List<Sprite> ParticleSprites { get; set; } = new();
	[Property, Title( "Particle Count" ), Group( "Particles" ), Range( 1f, 500f ), DefaultValue( 180 )] public int ParticleCount { get; set; } = 180;
	[Property, Title( "Size Min" ), Group( "Particles" ), DefaultValue( 10f )] public float SizeMin { get; set; } = 10f;
	[Property, Title( "Size Max" ), Group( "Particles" ), DefaultValue( 28f )] public float SizeMax { get; set; } = 28f;
	[Property, Title( "Speed Min" ), Group( "Particles" ), DefaultValue( 120f )] public float SpeedMin { get; set; } = 120f;
	[Property, Title( "Speed Max" ), Group( "Particles" ), DefaultValue( 620f )] public float SpeedMax { get; set; } = 620f;
	[Property, Title( "Lifetime Min (seconds)" ), Group( "Particles" ), DefaultValue( 0.5f )] public float LifetimeMin { get; set; } = 0.5f;
	[Property, Title( "Lifetime Max (seconds)" ), Group( "Particles" ), DefaultValue( 1.6f )] public float LifetimeMax { get; set; } = 1.6f;
	[Property, Title( "Gravity" ), Group( "Particles" ), DefaultValue( 380f )] public float ParticleGravity { get; set; } = 380f;
	[Property, Title( "Spawn Radius" ), Group( "Particles" ), DefaultValue( 22f )] public float SpawnRadius { get; set; } = 22f;

	private GameObject heroRoot;
	private bool hasBurst;

	/// <summary> Finds the hero root used by death notifications. </summary>
	protected override void OnStart()
	{
		// Resolves the root object that death events are published on, falling back to this
		// object.
		heroRoot = GameObject.Root ?? GameObject;
	}

	/// <summary> Registers the component with the death event system. </summary>
	protected override void OnEnabled()
	{
		// OnEnabled can run before OnStart, so the root is resolved here too before subscribing.
		if ( heroRoot == null )
		{
			heroRoot = GameObject.Root ?? GameObject;
		}

		EventSystem.subscribe<DeathAttribute>( heroRoot, onDeath );
	}

	/// <summary> Unregisters the component from death events. </summary>
	protected override void OnDisabled()
	{
		if ( heroRoot == null )
		{
			heroRoot = GameObject.Root ?? GameObject;
		}

		// Skips unsubscribing when the root has already been destroyed.
		if ( heroRoot == null || !heroRoot.IsValid() )
		{
			return;
		}

		EventSystem.unsubscribe<DeathAttribute>( heroRoot, onDeath );
	}

	/// <summary> Triggers the burst once, on the first death event. </summary>
	private void onDeath( params object[] args )
	{
		if ( hasBurst )
		{
			return;
		}

		// The flag is set before the sprite check and is never reset. Each component therefore
		// bursts, or warns, at most once.
		hasBurst = true;

		if ( ParticleSprites == null || ParticleSprites.Count == 0 )
		{
			Log.Warning( "HeroDeathParticlesVisual: no particle sprites assigned in the inspector." );
			return;
		}

		// The burst lives on its own new object, which HeroDeathParticleBurstEffect destroys once
		// its particles are gone.
		GameObject burstObject = new GameObject( true, "HeroDeathParticleBurst" );
		burstObject.WorldPosition = getBurstOrigin();
		HeroDeathParticleBurstEffect burstEffect = burstObject.Components.Create<HeroDeathParticleBurstEffect>();
		burstEffect.burst( burstObject.WorldPosition, ParticleSprites, ParticleCount, SizeMin, SizeMax, SpeedMin, SpeedMax, LifetimeMin, LifetimeMax, ParticleGravity, SpawnRadius );
	}

	/// <summary> Uses the visible hero sprite as the burst center. </summary>
	private Vector3 getBurstOrigin()
	{
		HeroSpriteVisual visual = heroRoot.Components.Get<HeroSpriteVisual>( FindMode.EverythingInSelfAndDescendants );
		// If no HeroSpriteVisual is found on the root or its descendants, the burst starts at the
		// root's position.
		GameObject visualObject = visual?.GameObject ?? heroRoot;
		return visualObject.WorldPosition;
	}
}
