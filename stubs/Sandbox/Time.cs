// Stand-in for the game engine: scene time (scaled by Scene.TimeScale) and real time, advanced by Scene.Tick.
namespace Sandbox;

public static class Time
{
	public static float Now { get; internal set; }
	public static float Delta { get; internal set; }
}

public static class RealTime
{
	public static float Now { get; internal set; }
	public static float Delta { get; internal set; }
}

/// <summary>Seconds since it was set (assign 0 to restart).</summary>
public struct TimeSince
{
	private float time;

	public static implicit operator float( TimeSince ts ) => Time.Now - ts.time;
	public static implicit operator TimeSince( float seconds ) => new() { time = Time.Now - seconds };

	public override readonly string ToString() => $"{Time.Now - time}";
}

/// <summary>Seconds until a moment; true once it has come.</summary>
public struct TimeUntil
{
	private float time;

	public static implicit operator bool( TimeUntil tu ) => Time.Now >= tu.time;
	public static implicit operator float( TimeUntil tu ) => tu.time - Time.Now;
	public static implicit operator TimeUntil( float seconds ) => new() { time = Time.Now + seconds };

	public override readonly string ToString() => $"{time - Time.Now}";
}

/// <summary>Real seconds since it was set, unaffected by Scene.TimeScale.</summary>
public struct RealTimeSince
{
	private float time;

	public static implicit operator float( RealTimeSince ts ) => RealTime.Now - ts.time;
	public static implicit operator RealTimeSince( float seconds ) => new() { time = RealTime.Now - seconds };

	public override readonly string ToString() => $"{RealTime.Now - time}";
}
