/*
 * Tracks one timed playback session as plain state. begin resets the clock and sets a duration of
 * at least 0.01 seconds. tick must be called repeatedly: it copies the elapsed time and completes
 * the session once that reaches the duration. skip ends playback early, and clearState resets
 * everything.
 */
using System;

public sealed class CreditsVideoPlaybackLogic : Component
{
	private TimeSince timeSinceStarted;

	public void begin( float durationSeconds )
	{
		DurationSeconds = Math.Max( 0.01f, durationSeconds );
		ElapsedSeconds = 0f;
		IsCompleted = false;
		IsPlaying = true;
		timeSinceStarted = 0f;
	}

	public void setFallbackDuration( float durationSeconds )
	{
		if ( IsCompleted )
			return;

		// This only lengthens the duration and never shortens it; for example, duration 5 with
		// input 3 stays 5, while input 8 gives 8.
		DurationSeconds = Math.Max( DurationSeconds, Math.Max( 0.01f, durationSeconds ) );
	}

	public void tick()
	{
		if ( !IsPlaying || IsCompleted )
			return;

		ElapsedSeconds = timeSinceStarted;
		if ( ElapsedSeconds >= DurationSeconds ) {
			markCompleted();
		}
	}

	public void skip()
	{
		if ( !IsPlaying || IsCompleted )
			return;

		markCompleted();
	}

	public void clearState()
	{
		IsPlaying = false;
		IsCompleted = false;
		DurationSeconds = 0f;
		ElapsedSeconds = 0f;
	}

	private void markCompleted()
	{
		ElapsedSeconds = DurationSeconds;
		IsCompleted = true;
		IsPlaying = false;
	}

	public bool IsPlaying { get; private set; }

	public bool IsCompleted { get; private set; }

	public float DurationSeconds { get; private set; }

	public float ElapsedSeconds { get; private set; }
}
