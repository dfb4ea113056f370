using System;

namespace Sandbox.Main.Prefabs.Game.Mobs.Cocoon.Visual.Effects;

/// <summary>
/// Визуал появления кокона после расщепления корня лозы.
/// Выпрыгивает в случайном горизонтальном направлении и делает один отскок при приземлении.
/// Подключается на корень префаба кокона рядом с визуалом и не мешает анимации дыхания.
/// </summary>
public sealed class CocoonSpawnPopVisual : Component
{
	/// <summary>
	/// Высота выпрыгивания кокона при его появлении, в единицах мира.
	/// </summary>
	[Property, Group( "Spawn Pop" ), Title( "Высота выпрыгивания" )]
	public float JumpHeight { get; set; } = 28f;

	/// <summary>
	/// Длительность подъёма кокона при аннигиляции родителя, в секундах.
	/// </summary>
	[Property, Group( "Spawn Pop" ), Title( "Длительность подъёма" )]
	public float JumpDuration { get; set; } = 0.24f;

	/// <summary>
	/// Дистанция выпрыгивания кокона по горизонтали, в единицах мира.
	/// </summary>
	[Property, Group( "Spawn Pop" ), Title( "Дистанция выпрыгивания" )]
	public float PopDistance { get; set; } = 72f;

	/// <summary>
	/// Длительность горизонтального смещения кокона при спавне, в секундах.
	/// </summary>
	[Property, Group( "Spawn Pop" ), Title( "Длительность горизонтального смещения" )]
	public float PopDuration { get; set; } = 0.38f;

	/// <summary>
	/// Включает случайную дистанцию выпрыгивания. Направление всегда случайное по горизонтали.
	/// </summary>
	[Property, Group( "Spawn Pop" ), Title( "Случайная дистанция" )]
	public bool RandomizePopDistance { get; set; } = true;

	/// <summary>
	/// Насколько сильно модифицируется дистанция выпрыгивания в обе стороны.
	/// </summary>
	[Property, Group( "Spawn Pop" ), Title( "Разброс дистанции" ), Range( 0f, 1f )]
	public float PopDistanceVariation { get; set; } = 0.45f;

	/// <summary>
	/// Амплитуда отскока кокона после приземления, в единицах мира.
	/// </summary>
	[Property, Group( "Spawn Pop" ), Title( "Амплитуда отскока при приземлении" )]
	public float LandingBounceAmplitude { get; set; } = 6f;

	/// <summary>
	/// Частота отскока кокона после приземления, в Гц.
	/// </summary>
	[Property, Group( "Spawn Pop" ), Title( "Частота отскока при приземлении" )]
	public float LandingBounceFrequency { get; set; } = 12f;

	/// <summary>
	/// Скорость затухания отскока кокона после приземления из-за замедления.
	/// </summary>
	[Property, Group( "Spawn Pop" ), Title( "Затухание отскока при приземлении" )]
	public float LandingBounceDecay { get; set; } = 8f;

	private Vector3 spawnWorldPosition;
	private Vector3 popDirection;
	private float popDistanceActual;
	private float popElapsed;
	private bool hasStartedPop;
	private bool isPopping;

	/// <summary>
	/// The pop runs only in play mode, and only the first time the component is enabled;
	/// re-enabling does not pop again.
	/// </summary>
	protected override void OnEnabled()
	{
		if ( !isRuntime() || hasStartedPop )
		{
			return;
		}

		beginPop();
	}

	protected override void OnUpdate()
	{
		if ( !isPopping )
		{
			return;
		}

		applyPopMotion();
	}

	private static bool isRuntime()
	{
		// This is true in a built game, or in the editor while playing, so enabling in edit mode
		// leaves the object in place.
		return !Sandbox.Game.IsEditor || Sandbox.Game.IsPlaying;
	}

	private void beginPop()
	{
		hasStartedPop = true;
		isPopping = true;
		popElapsed = 0f;
		// The origin is captured before any movement; every frame's position is computed from it.
		spawnWorldPosition = WorldPosition;

		setupPopDirection();
		// Rigidbodies stay enabled but stop moving, so they do not fight the per-frame
		// WorldPosition writes. restorePhysics turns motion back on.
		freezePhysics();
	}

	private void setupPopDirection()
	{
		// The angle is uniform around the circle. Z is zero, so the direction is horizontal and
		// has length one.
		var angle = Sandbox.Game.Random.Float( 0f, MathF.PI * 2f );
		popDirection = new Vector3( MathF.Cos( angle ), MathF.Sin( angle ), 0f );

		popDistanceActual = PopDistance;

		// With 72 units and 0.45 variation, the distance lies between 39.6 and 104.4. A negative
		// variation is treated as zero.
		if ( RandomizePopDistance && PopDistance > 0.01f )
		{
			var variation = MathF.Max( 0f, PopDistanceVariation );
			popDistanceActual *= Sandbox.Game.Random.Float( 1f - variation, 1f + variation );
		}
	}

	private void freezePhysics()
	{
		foreach ( var rigidbody in Components.GetAll<Rigidbody>( Sandbox.FindMode.EverythingInSelfAndDescendants ) )
		{
			rigidbody.Velocity = Vector3.Zero;
			rigidbody.AngularVelocity = Vector3.Zero;
			rigidbody.MotionEnabled = false;
		}
	}

	private void restorePhysics()
	{
		foreach ( var rigidbody in Components.GetAll<Rigidbody>( Sandbox.FindMode.EverythingInSelfAndDescendants ) )
		{
			rigidbody.MotionEnabled = true;
		}
	}

	private void applyPopMotion()
	{
		popElapsed += Time.Delta;

		var horizontalProgress = getPhaseProgress( popElapsed, PopDuration );
		// This is a quadratic ease-out: at half of 0.38 s the cocoon has covered 75 %, which is 54
		// of 72 units.
		var horizontalEase = 1f - MathF.Pow( 1f - horizontalProgress, 2f );
		var horizontalOffset = popDirection * popDistanceActual * horizontalEase;

		var verticalOffset = getVerticalOffset( popElapsed );

		WorldPosition = spawnWorldPosition + horizontalOffset + new Vector3( 0f, 0f, verticalOffset );

		var popStopTime = getPopStopTime();
		if ( popElapsed < popStopTime )
		{
			return;
		}

		isPopping = false;
		// The cocoon snaps to the exact landing point to drop any leftover bounce before physics
		// resumes.
		WorldPosition = spawnWorldPosition + popDirection * popDistanceActual;
		restorePhysics();
	}

	private float getVerticalOffset( float elapsed )
	{
		// With no arch, the landing bounce starts at once.
		if ( JumpDuration <= 0.001f )
		{
			return getLandingBounceOffset( elapsed );
		}

		if ( elapsed < JumpDuration )
		{
			return JumpHeight * MathF.Sin( (elapsed / JumpDuration) * MathF.PI );
		}

		return getLandingBounceOffset( elapsed - JumpDuration );
	}

	/// <summary>
	/// Эффект приземления: кокон падает обратно, оцепляется и затухает в результирующем отскоке.
	/// </summary>
	private float getLandingBounceOffset( float landingElapsed )
	{
		if ( LandingBounceAmplitude <= 0.01f )
		{
			return 0f;
		}

		var decay = MathF.Exp( -LandingBounceDecay * landingElapsed );
		// The absolute sine keeps each bounce above the ground line; 12 Hz yields 24 humps per
		// second.
		var oscillation = MathF.Abs( MathF.Sin( landingElapsed * LandingBounceFrequency * MathF.PI * 2f ) );

		return LandingBounceAmplitude * oscillation * decay;
	}

	/// <summary>
	/// The defaults give max(0.38, 0.24 + 0.3 + 8 × 0.05 = 0.94) = 0.94 s. Taking the max keeps a
	/// long slide from being cut short by an early landing.
	/// </summary>
	private float getPopStopTime()
	{
		var landingTime = JumpDuration + 0.3f + LandingBounceDecay * 0.05f;
		return MathF.Max( PopDuration, landingTime );
	}

	private static float getPhaseProgress( float elapsed, float duration )
	{
		if ( duration <= 0.001f )
		{
			return 1f;
		}

		return MathF.Min( 1f, elapsed / duration );
	}
}
