/*
 * Eases `Scene.TimeScale` to zero while an enemy board is shown or the pause menu asks for a
 * pause, and back up afterward. Each update first finds both data sources lazily, then updates the
 * requested state, then advances `stopPhase` in real time. The time scale is set to saved scale ×
 * (1 − phase)^sharpness. The saved scale is captured when a pause begins, and it is restored when
 * a resume finishes or the component is destroyed.
 */
using System;
using System.Linq;
using Sandbox.Main.Prefabs.Game.GameState.BusinessLogic.Interfaces.InterfacesData;
using Sandbox.Main.Prefabs.Game.Match.Flow.BusinessLogic.Interfaces.InterfacesData;
using Sandbox.Main.Prefabs.Game.Match.PauseMenu.BusinessLogic.Interfaces.InterfacesData;

namespace Sandbox.Main.Prefabs.Game.Match.Flow.BusinessLogic;

[Title( "Game Pause" )]
[Category( "Match" )]
public sealed class GamePause : Component,
	IGamePauseData
{
	[Property, Group( "Slowdown" ), Range( 0f, 3f ), Title( "Duration (seconds)" ), DefaultValue( 0.6f )]
	public float SlowdownDuration { get; set; } = 0.6f;
	[Property, Group( "Slowdown" ), Range( 1f, 6f ), Title( "Sharpness" ), DefaultValue( 2.5f )]
	public float SlowdownSharpness { get; set; } = 2.5f;

	[Property, Group( "Resume" ), Range( 0f, 3f ), Title( "Duration (seconds)" ), DefaultValue( 0.6f )]
	public float ResumeDuration { get; set; } = 0.6f;
	[Property, Group( "Resume" ), Range( 1f, 6f ), Title( "Sharpness" ), DefaultValue( 2.5f )]
	public float ResumeSharpness { get; set; } = 2.5f;

	protected override void OnUpdate()
	{
		ensureReferences();

		setPauseRequested( shouldPause() );
		updateTimeScale();
	}

	protected override void OnDestroy()
	{
		// Restores the scale only if the component is still easing or paused, so it never
		// overwrites a scale it does not control.
		if ( controlsTimeScale )
			Scene.TimeScale = savedTimeScale;

		base.OnDestroy();
	}

	private void ensureReferences()
	{
		enemyBoardData ??= Scene.GetAllComponents<IEnemyBoardData>().FirstOrDefault();
		playerPauseMenuData ??= Scene.GetAllComponents<IPlayerPauseMenuData>().FirstOrDefault();
	}

	private bool shouldPause()
	{
		if ( enemyBoardData?.HasBoard == true )
			return true;

		return playerPauseMenuData?.IsPauseRequested == true;
	}

	private void setPauseRequested( bool pause )
	{
		if ( pause == isPauseRequested )
			return;

		// Captured only when not already easing, so a pause during a resume keeps the original
		// scale rather than a partly eased one; a zero scale is saved as 1.
		if ( pause && !controlsTimeScale )
			savedTimeScale = Scene.TimeScale > 0f ? Scene.TimeScale : 1f;

		// Keep the ease curve continuous when a slowdown/resume is reversed midway.
		if ( stopPhase > 0f && stopPhase < 1f )
		{
			// Uses the old direction's sharpness. Example: phase 0.5 at sharpness 2 gives ease
			// 0.25; at new sharpness 1 the phase becomes 0.75, so the scale stays at 25%.
			var oldEase = timeScaleFraction( currentSharpness() );
			var newSharpness = MathF.Max( pause ? SlowdownSharpness : ResumeSharpness, 1f );
			stopPhase = 1f - MathF.Pow( oldEase, 1f / newSharpness );
		}

		isPauseRequested = pause;
		controlsTimeScale = true;
	}

	private void updateTimeScale()
	{
		if ( !controlsTimeScale )
			return;

		var duration = isPauseRequested ? SlowdownDuration : ResumeDuration;
		var direction = isPauseRequested ? 1f : -1f;

		// Advance the eased phase in real time, so it is not affected by Scene.TimeScale.
		if ( duration <= 0f )
		{
			stopPhase = isPauseRequested ? 1f : 0f;
		}
		else
		{
			// Example: with a duration of 0.6 and a frame of 0.1 seconds, the phase moves by about
			// 0.167 per frame.
			stopPhase = System.Math.Clamp( stopPhase + direction * RealTime.Delta / duration, 0f, 1f );
		}

		Scene.TimeScale = savedTimeScale * timeScaleFraction( currentSharpness() );

		// Once resumed, the exact saved scale is restored and the component stops writing
		// `TimeScale` until the next pause.
		if ( !isPauseRequested && stopPhase <= 0f )
		{
			Scene.TimeScale = savedTimeScale;
			controlsTimeScale = false;
		}
	}

	private float currentSharpness()
	{
		return MathF.Max( isPauseRequested ? SlowdownSharpness : ResumeSharpness, 1f );
	}

	private float timeScaleFraction( float sharpness )
	{
		return MathF.Pow( 1f - stopPhase, sharpness );
	}

	/// <summary>
	/// Reports a pause only after the slowdown has fully finished, not while it is still easing.
	/// </summary>
	public bool IsPaused => isPauseRequested && stopPhase >= 1f;

	private IEnemyBoardData enemyBoardData;
	private IPlayerPauseMenuData playerPauseMenuData;
	private bool isPauseRequested;
	private bool controlsTimeScale;
	// 0 = running, 1 = fully stopped.
	private float stopPhase;
	private float savedTimeScale = 1f;
}
