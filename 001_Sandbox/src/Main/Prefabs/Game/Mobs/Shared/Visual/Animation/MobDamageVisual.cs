/*
 * Plays a short hit reaction on a mob's sprite when a DamageAttribute event reaches this object: a
 * decaying twitch in position and rotation, plus a colour flash through the sprite renderer's
 * overlay. The event handler only resets the timer and picks a random horizontal twitch direction.
 * OnUpdate advances the timer and computes the offsets, and OnPreRender writes them to the visual
 * object. Hits are ignored while the root's MobDeathVisual is animating death.
 */
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Events;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Events.EventAttributes;

namespace Sandbox.Main.Prefabs.Game.Mobs.Shared.Visual.Animation;

public sealed class MobDamageVisual : Component
{
	[Property, Group( "Twitch" ), Title( "Position Jerk" )]
	public float PositionJerk { get; set; } = 6.0f;

	[Property, Group( "Twitch" ), Title( "Rotation Jerk" )]
	public float RotationJerk { get; set; } = 12.0f;

	[Property, Group( "Twitch" ), Title( "Twitch Frequency" )]
	public float TwitchFrequency { get; set; } = 18.0f;

	[Property, Group( "Twitch" ), Title( "Twitch Decay" )]
	public float TwitchDecay { get; set; } = 10.0f;

	[Property, Group( "Flash" ), Title( "Flash Opacity" ), Range( 0.0f, 1.0f )]
	public float FlashOpacity { get; set; } = 0.85f;

	[Property, Group( "Flash" ), Title( "Flash Rise Duration" )]
	public float FlashRiseDuration { get; set; } = 0.04f;

	[Property, Group( "Flash" ), Title( "Flash Fade Duration" )]
	public float FlashFadeDuration { get; set; } = 0.16f;

	[Property, Group( "Flash" ), Title( "Flash Color" )]
	public Color FlashColor { get; set; } = Color.White;

	GameObject mobRoot;
	GameObject visualObject;
	MobSpriteVisual mobSpriteVisual;
	SpriteRenderer spriteRenderer;
	Rotation baseVisualRotation;
	Vector3 twitchDirection;
	Vector3 twitchPositionOffset;
	/// <summary>
	/// Offset currently added to the visual's LocalPosition, kept so each frame adds only the
	/// change and stopping subtracts exactly what was added, leaving other movement of the object
	/// intact.
	/// </summary>
	Vector3 appliedTwitchOffset;
	float twitchRotationAngle;
	float damageElapsed;
	bool isAnimatingDamage = false;

	protected override void OnStart()
	{
		mobRoot = GameObject.Root ?? GameObject;
		cacheVisualObjects();
	}

	protected override void OnEnabled()
	{
		EventSystem.subscribe<DamageAttribute>( GameObject, damageAnimate );
	}

	protected override void OnDisabled()
	{
		EventSystem.unsubscribe<DamageAttribute>( GameObject, damageAnimate );
	}

	protected override void OnUpdate()
	{
		updateDamageAnimation();
	}

	protected override void OnPreRender()
	{
		applyDamageVisualState();
		applyTwitchTransform();
	}

	void damageAnimate( object[] args )
	{
		if ( isDeathAnimationActive() )
			return;

		// Re-resolves the visual on every hit instead of relying on the OnStart cache, so a
		// renderer added or replaced after start is picked up.
		cacheVisualObjects();
		if ( spriteRenderer == null || visualObject == null || !visualObject.IsValid() )
			return;

		startDamageAnimation();
	}

	void startDamageAnimation()
	{
		// Saved only when idle: a hit arriving mid-twitch would otherwise store the already tilted
		// rotation and restore it at the end.
		if ( !isAnimatingDamage )
			baseVisualRotation = visualObject.LocalRotation;
		isAnimatingDamage = true;
		damageElapsed = 0.0f;

		float randomAngle = Sandbox.Game.Random.Float( 0.0f, MathF.PI * 2.0f );
		// Unit vector in the XY plane, so the twitch never moves the visual along Z.
		twitchDirection = new Vector3( MathF.Cos( randomAngle ), MathF.Sin( randomAngle ), 0.0f );
	}

	void updateDamageAnimation()
	{
		if ( !isAnimatingDamage )
			return;

		damageElapsed += Time.Delta;
		float twitchStrength = getTwitchStrength( damageElapsed );
		twitchPositionOffset = twitchDirection * PositionJerk * twitchStrength;
		twitchRotationAngle = RotationJerk * twitchStrength * getTwitchSign();

		if ( damageElapsed >= getDamageAnimationStopTime() )
			stopDamageAnimation();
	}

	float getTwitchStrength( float elapsed )
	{
		if ( PositionJerk <= 0.01f && RotationJerk <= 0.01f )
			return 0.0f;

		float decay = MathF.Exp( -TwitchDecay * elapsed );
		// With defaults at elapsed 0.1 s: |sin(3.6π)| ≈ 0.95 times e^-1 ≈ 0.37 gives about 0.35,
		// so the position offset is about 2.1 units and the angle about 4.2.
		return MathF.Abs( MathF.Sin( elapsed * TwitchFrequency * MathF.PI * 2.0f ) ) * decay;
	}

	float getTwitchSign()
	{
		// Strength is never negative, so this sign, flipping every half cycle, makes the rotation
		// swing both ways.
		return MathF.Sin( damageElapsed * TwitchFrequency * MathF.PI * 2.0f ) >= 0.0f ? 1.0f : -1.0f;
	}

	float getFlashStrength( float elapsed )
	{
		if ( FlashOpacity <= 0.001f )
			return 0.0f;

		// With defaults the flash reaches 0.425 at 0.02 s and peaks at 0.85 at 0.04 s. It is back
		// to 0.425 at 0.12 s and zero from 0.20 s on.
		if ( FlashRiseDuration > 0.001f && elapsed < FlashRiseDuration )
			return FlashOpacity * MathF.Min( 1.0f, elapsed / FlashRiseDuration );

		float fadeElapsed = MathF.Max( 0.0f, elapsed - FlashRiseDuration );
		if ( FlashFadeDuration <= 0.001f )
			return 0.0f;

		return FlashOpacity * (1.0f - MathF.Min( 1.0f, fadeElapsed / FlashFadeDuration ));
	}

	float getDamageAnimationStopTime()
	{
		// With defaults the twitch needs 0.35 + 0.5 = 0.85 s and the flash 0.20 s, so the
		// animation ends at 0.85 s.
		float twitchStopTime = 0.35f + TwitchDecay * 0.05f;
		float flashStopTime = FlashRiseDuration + FlashFadeDuration;
		return MathF.Max( twitchStopTime, flashStopTime );
	}

	void applyDamageVisualState()
	{
		if ( spriteRenderer == null )
			return;

		if ( !isAnimatingDamage )
		{
			spriteRenderer.OverlayColor = Color.White.WithAlpha( 0.0f );
			return;
		}

		float flashStrength = getFlashStrength( damageElapsed );
		spriteRenderer.OverlayColor = FlashColor.WithAlpha( flashStrength );
	}

	void applyTwitchTransform()
	{
		if ( !isAnimatingDamage || visualObject == null || !visualObject.IsValid() )
			return;

		visualObject.LocalRotation = baseVisualRotation * Rotation.From( new Angles( 0.0f, 0.0f, twitchRotationAngle ) );
		// Adds only the change since the last frame rather than setting an absolute position.
		visualObject.LocalPosition += twitchPositionOffset - appliedTwitchOffset;
		appliedTwitchOffset = twitchPositionOffset;
	}

	void stopDamageAnimation()
	{
		isAnimatingDamage = false;
		damageElapsed = 0.0f;
		twitchPositionOffset = Vector3.Zero;
		twitchRotationAngle = 0.0f;

		if ( visualObject != null && visualObject.IsValid() )
		{
			visualObject.LocalRotation = baseVisualRotation;
			// Removes exactly the offset still applied, which may not be zero if the animation
			// stops before the twitch decays fully.
			visualObject.LocalPosition -= appliedTwitchOffset;
		}
		appliedTwitchOffset = Vector3.Zero;

		if ( spriteRenderer != null )
			spriteRenderer.OverlayColor = Color.White.WithAlpha( 0.0f );
	}

	void cacheVisualObjects()
	{
		if ( mobRoot == null )
			mobRoot = GameObject.Root ?? GameObject;

		// When no MobSpriteVisual is found, the root object itself is twitched and searched for
		// the renderer.
		mobSpriteVisual = mobRoot.Components.Get<MobSpriteVisual>( FindMode.EverythingInSelfAndDescendants );
		visualObject = mobSpriteVisual?.GameObject ?? mobRoot;
		spriteRenderer = visualObject.Components.Get<SpriteRenderer>();
	}

	bool isDeathAnimationActive()
	{
		if ( mobRoot == null || !mobRoot.IsValid() )
			return false;

		MobDeathVisual deathVisual = mobRoot.Components.Get<MobDeathVisual>();
		return deathVisual != null && deathVisual.IsAnimatingDeath;
	}
}
