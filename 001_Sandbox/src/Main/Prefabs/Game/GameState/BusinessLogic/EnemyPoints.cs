using Sandbox.Main.Prefabs.Game.GameState.BusinessLogic.Interfaces;
using Sandbox.Main.Prefabs.Game.GameState.BusinessLogic.Interfaces.InterfacesData;

namespace Sandbox.Main.Prefabs.Game.GameState.BusinessLogic;

/// <summary>
/// Accumulates "points" from events around the enemy (result + level ups, etc.).
/// EnemyState checks whether the points threshold was reached. Multiplier / threshold
/// progression is handled here.
/// </summary>
public class EnemyPoints : Component, IEnemyPoints, IEnemyPointsData
{
	/// <summary>
	/// Threshold the enemy points have to reach to open the board. Grows with
	/// every chosen enemy upgrade (see <see cref="EnemyState"/>).
	/// </summary>
	[Property]
	[DefaultValue( 50 )]
	public int BasePointsThreshold { get; set; } = 50;

	/// <summary>Factor the threshold is multiplied by each time it grows.</summary>
	[Property]
	[DefaultValue( 1.5f)]
	public float ThresholdGrowth { get; set; } = 1.5f;

	/// <summary>Points value change watcher.</summary>
	public event Action<int> onPointsAdded;

	private int points;
	/// <summary>
	/// Zero until the first growth; CurrentThreshold falls back to BasePointsThreshold meanwhile.
	/// </summary>
	private int currentThreshold;
	private float multiplier = 1f;

	public void addPoints( int value )
	{
		if ( value <= 0 )
			return;

		// The multiplier starts at 1 and only grows, so a positive value never rounds to zero.
		// MathF.Round rounds halves to even: 3 at x1.5 gives 4.5, added as 4.
		var pointsToAdd = (int)MathF.Round( value * multiplier );
		var oldPoints = points;

		points += pointsToAdd;
		TotalPointsEarned += pointsToAdd; // обе заслуги игрока
		Log.Info( $"[EnemyPoints] +{pointsToAdd} (x{multiplier:0.##}) ({oldPoints} -> {points}), threshold: {CurrentThreshold}, progress: {ProgressFraction:P0}" );

		onPointsAdded?.Invoke( pointsToAdd );
	}

	public void increaseMultiplier( float value )
	{
		if ( value <= 0f )
			return;

		multiplier += value;
	}

	public void resetPoints()
	{
		points = 0;
	}

	/// <summary>
	/// Debug: puts the enemy points amount to the exact value (clamped to >= 0).
	/// When the value grew, the growth is counted as earned and announced
	/// through <see cref="onPointsAdded"/>.
	/// </summary>
	public void setPoints( int value )
	{
		var newValue = Math.Max( 0, value );
		// Only growth counts as earned. Lowering the value leaves TotalPointsEarned unchanged and
		// raises no event.
		var delta = Math.Max( 0, newValue - points );
		points = newValue;
		if ( delta > 0 )
		{
			TotalPointsEarned += delta; // дебаг тоже учитывается в заслугах
			onPointsAdded?.Invoke( delta );
		}
	}

	public void growThreshold()
	{
		// Compounds on the current threshold with the same rounding: 50 at x1.5 gives 75, then
		// 112.5 becomes 112.
		currentThreshold = (int)MathF.Round( CurrentThreshold * ThresholdGrowth );

		Log.Info( $"[EnemyPoints] Threshold grown to {currentThreshold}" );
	}

	public int Points => points;
	public int TotalPointsEarned { get; private set; }
	public int CurrentThreshold => currentThreshold > 0 ? currentThreshold : BasePointsThreshold;
	public bool IsThresholdReached => points >= CurrentThreshold;
	/// <summary>
	/// A threshold of zero or less reports no progress instead of dividing by it.
	/// </summary>
	public float ProgressFraction => CurrentThreshold > 0
		? Math.Clamp( (float)points / CurrentThreshold, 0f, 1f )
		: 0f;
}
