/*
 * Turns the enemy points bar into upgrade boards the player chooses from. Each frame `OnUpdate`
 * checks `EnemyPoints`; once its threshold is reached, no board is open and no cutscene pause is
 * active, it shows up to `BoardOptions` randomly picked upgrades that are unlocked and can still
 * level. `select` applies the chosen upgrade, closes the board, empties the points and raises the
 * threshold, so the next board needs more points. An optional scene input gate can veto a choice.
 * The UI reads `Options`, `HasBoard` and `AcquiredUpgrades`; the last is rebuilt lazily from the
 * upgrades' current levels.
 */
using Sandbox.Main.Prefabs.Game.GameState.BusinessLogic.Interfaces;
using Sandbox.Main.Prefabs.Game.GameState.BusinessLogic.Interfaces.Commands;
using Sandbox.Main.Prefabs.Game.GameState.BusinessLogic.Interfaces.InterfacesData;
using Sandbox.Main.Prefabs.Game.GameState.BusinessLogic.Upgrades;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Interfaces;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Interfaces.InterfacesData;

namespace Sandbox.Main.Prefabs.Game.GameState.BusinessLogic;

public sealed class EnemyState : Component, IEnemyBoardData, IEnemyBoardInput, IEnemyStateCommands, IEnemyAcquiredUpgradesData
{
	[Property]
	[DefaultValue( 3 )]
	public int BoardOptions { get; set; } = 3;

	// NOT a current board snapshot. It holds every enemy upgrade once,
	// in the chronological order they became available.
	private readonly List<IEnemyUpgrade> acquiredOrder = new();
	/// <summary>
	/// Rebuilt only in refreshAcquiredUpgrades; acquiredVersion holds the level sum of the last
	/// rebuild, and -1 differs from a zero sum, so the first read still builds the list.
	/// </summary>
	private readonly List<AcquiredUpgradeInfo> acquiredUpgrades = new();
	private int acquiredVersion = -1;

	private List<IEnemyUpgrade> upgrades = new();

	// Upgrades offered on the open board; null while no board is shown.
	private List<IEnemyUpgrade> currentBoard;
	/// <summary>
	/// Shared empty list used while no board is open, so Options never returns null.
	/// </summary>
	private static readonly List<EnemyUpgradeOption> emptyOptions = new();
	private List<EnemyUpgradeOption> options = emptyOptions;
	private int level;
	private bool isSelecting;
	private IEnemyBoardInputGate inputGate;

	[RequireComponent] public EnemyPoints EnemyPoints { get; set; }

	protected override void OnStart()
	{
		upgrades = Components.GetAll<IEnemyUpgrade>( FindMode.EverythingInSelf ).ToList();
		inputGate = Scene.GetAllComponents<IEnemyBoardInputGate>().FirstOrDefault();
	}

	protected override void OnUpdate()
	{
		if ( EnemyPoints == null )
			return;

		// An open board stays until select closes it; it is not rebuilt each frame.
		if ( currentBoard != null )
			return;

		if ( !EnemyPoints.IsThresholdReached )
			return;
		if ( CutscenePause.IsActive( Scene ) )
			return;

		// If every upgrade is maxed the board comes back empty and is skipped, so while the
		// threshold stays reached this check repeats on every frame.
		showBoard();
	}

	// === IEnemyBoardInput / debug commands ===

	/// <summary>
	/// Debug: fills the enemy points bar up to the current threshold.
	/// Returns false if the bar is already full.
	/// </summary>
	public bool debugFillPointsBar()
	{
		if ( EnemyPoints == null )
			return false;

		if ( EnemyPoints.Points >= EnemyPoints.CurrentThreshold )
			return false;

		// setPoints counts the difference as earned and raises onPointsAdded; the next OnUpdate
		// then opens a board.
		EnemyPoints.setPoints( EnemyPoints.CurrentThreshold );
		return true;
	}

	public IReadOnlyList<IEnemyUpgrade> debugGetUpgrades()
	{
		return upgrades;
	}

	public bool debugApplyUpgrade( string upgradeName )
	{
		var upgrade = findUpgradeByName( upgradeName );
		if ( upgrade == null || !upgrade.CanUpgrade )
			return false;

		var fromLevel = upgrade.Level;
		upgrade.apply();
		Log.Info( $"[Console] enemy upgrade {upgrade.UpgradeName}: lvl {fromLevel} -> {upgrade.Level}/{upgrade.MaxLevel}" );
		return true;
	}

	public bool select( int index )
	{
		// isSelecting blocks a nested select while apply and the steps after it are still running.
		if ( isSelecting || currentBoard == null )
			return false;
		if ( index < 0 || index >= currentBoard.Count )
			return false;
		// The gate may not have been in the scene at OnStart, so the lookup is retried here; with
		// no gate, choices are never blocked.
		inputGate ??= Scene.GetAllComponents<IEnemyBoardInputGate>().FirstOrDefault();
		if ( inputGate != null && !inputGate.CanSelect )
			return false;

		isSelecting = true;
		try
		{
			var upgrade = currentBoard[index];
			upgrade.apply();
			Log.Info( $"[Enemy board] player chose {upgrade.UpgradeName} (now lvl {upgrade.Level}/{upgrade.MaxLevel})" );
			closeBoard();
			// Points are reset before the next OnUpdate runs; otherwise the full bar would reopen
			// a board at once. The threshold then grows, e.g. 50 × 1.5 = 75.
			EnemyPoints.resetPoints();
			EnemyPoints.growThreshold();
		}
		finally { isSelecting = false; }
		return true;
	}

	// === IEnemyBoardData: exposed to the board UI ===

	public int Level => level;
	public bool HasBoard => currentBoard != null;
	public IReadOnlyList<EnemyUpgradeOption> Options => options;
	public IReadOnlyList<AcquiredUpgradeInfo> AcquiredUpgrades { get { refreshAcquiredUpgrades(); return acquiredUpgrades; } }

	private void showBoard()
	{
		var board = buildBoard();
		if ( board.Count == 0 )
		{
			Log.Info( "[Enemy board] all enemy upgrades maxed, board skipped" );
			return;
		}

		currentBoard = board;
		options = buildOptions( board );
		// level counts shown boards and drives the unlock check in availableUpgrades.
		level++;
		logBoard( board );
	}

	private void closeBoard()
	{
		currentBoard = null;
		options = emptyOptions;
	}

	private List<IEnemyUpgrade> buildBoard()
	{
		var available = availableUpgrades();
		var board = new List<IEnemyUpgrade>();

		while ( board.Count < BoardOptions && available.Count > 0 )
		{
			// Removing the picked entry keeps an upgrade from appearing twice on one board; the
			// board is shorter than BoardOptions when too few are available.
			var index = Sandbox.Game.Random.Int( 0, available.Count - 1 );
			board.Add( available[index] );
			available.RemoveAt( index );
		}

		return board;
	}

	private List<IEnemyUpgrade> availableUpgrades()
	{
		var available = new List<IEnemyUpgrade>();

		foreach ( var upgrade in upgrades )
		{
			// Later upgrades require the board level the player has reached first.
			if ( upgrade.UnlockScaleLevel > level + 1 )
				continue;

			if ( upgrade.CanUpgrade )
				available.Add( upgrade );
		}

		return available;
	}

	private List<EnemyUpgradeOption> buildOptions( List<IEnemyUpgrade> board )
	{
		var result = new List<EnemyUpgradeOption>();

		foreach ( var upgrade in board )
		{
			result.Add( new EnemyUpgradeOption
			{
				Title = upgrade.Title,
				Description = upgrade.Description,
				Emoji = upgrade.Emoji,
				NextLevelPreview = upgrade.NextLevelPreview
			} );
		}

		return result;
	}

	private void logBoard( List<IEnemyUpgrade> board )
	{
		Log.Info( $"[Enemy board] appeared (board #{level}). Waiting for player choice. Options:" );

		for ( var i = 0; i < board.Count; i++ )
		{
			var upgrade = board[i];
			Log.Info( $"    {i + 1}. {upgrade.UpgradeName} (lvl {upgrade.Level}/{upgrade.MaxLevel})" );
		}
	}

	private IEnemyUpgrade findUpgradeByName( string upgradeName )
	{
		return upgrades.FirstOrDefault( upgrade => string.Equals( upgrade.UpgradeName, upgradeName, StringComparison.OrdinalIgnoreCase ) );
	}

	/// <summary>
	/// Builds the acquired list from all enemy upgrades with level > 0, in the
	/// order they became available. Cached against a total level version, so
	/// refreshing does not reallocate strings or list entries every frame.
	/// </summary>
	private void refreshAcquiredUpgrades()
	{
		// The level sum acts as a change marker: levels 1, 0 and 2 give 3, and an upgrade gaining
		// a level changes it.
		var version = 0;
		foreach ( var upgrade in upgrades )
			version += upgrade.Level;
		if ( version == acquiredVersion )
			return;
		acquiredVersion = version;

		foreach ( var upgrade in upgrades )
		{
			// acquiredOrder only ever appends, so each upgrade keeps the position where it was
			// first seen with a level above zero.
			if ( upgrade.Level > 0 && !acquiredOrder.Contains( upgrade ) )
				acquiredOrder.Add( upgrade );
		}

		acquiredUpgrades.Clear();
		foreach ( var upgrade in acquiredOrder )
		{
			acquiredUpgrades.Add( new AcquiredUpgradeInfo
			{
				Title = upgrade.Title,
				Description = upgrade.Description,
				Emoji = upgrade.Emoji,
				Level = upgrade.Level,
				MaxLevel = upgrade.MaxLevel,
				Stats = upgrade.StatLines
			} );
		}
	}
}
