/*
 * Turns points into upgrades through a timed board. When idle and the point total reaches a
 * threshold that grows with each level, it deals a random board of available upgrades and shows it
 * for a random time. A choice strategy then picks one, which is applied; points are reset and the
 * level rises. After a closing delay the component returns to idle. The upgrade list and the
 * strategy are built in OnStart, before any update runs. The public properties expose progress,
 * board state and acquired upgrades.
 */
using Sandbox.Main.Prefabs.Game.Hero.BusinessLogic.Interfaces;
using Sandbox.Main.Prefabs.Game.Hero.BusinessLogic.Interfaces.Commands;
using Sandbox.Main.Prefabs.Game.Hero.BusinessLogic.Interfaces.InterfacesData;
using Sandbox.Main.Prefabs.Game.Hero.BusinessLogic.Upgrades;
using Sandbox.Main.Prefabs.Game.Hero.BusinessLogic.Upgrades.Choice;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Interfaces.InterfacesData;

namespace Sandbox.Main.Prefabs.Game.Hero.BusinessLogic;

public sealed class HeroProgression : Component, IHeroProgressionData, IHeroBoardData, IHeroProgressionCommands,
    IHeroAcquiredUpgradesData
{
    /// <summary>
    /// The cycle is always Idle, Presenting, Chosen, Closing and back to Idle, with each step after
    /// Idle gated by phaseTimer.
    /// </summary>
    private enum Phase { Idle, Presenting, Chosen, Closing }

    [Property] public int BasePointsToUpgrade { get; set; } = 50;
    [Property] public float ThresholdGrowth { get; set; } = 1.5f;
    [Property] public int BoardOptions { get; set; } = 3;
    [Property] public float HealLowHealthBonus { get; set; } = 3f;

    [Property, Title( "Вес нового улучшения" )]
    public float NewUpgradeWeight { get; set; } = 1f;

    [Property, Title( "Прибавка веса за уровень" )]
    public float LevelWeightBonus { get; set; } = 2.5f;

    [Property, Title( "Множитель высшего приоритета (очки)" )]
    public float TopPriorityMultiplier { get; set; } = 10f;

    [Property, Title( "Множитель приоритетных улучшений" )]
    public float PriorityMultiplier { get; set; } = 4f;

    [Property, Title( "Шанс выбрать слабое улучшение" )]
    public float ExploreChance { get; set; } = 0.15f;

    [Property] public float MinShowTime { get; set; } = 1.5f;
    [Property] public float MaxShowTime { get; set; } = 3f;
    [Property] public float ChooseAnimTime { get; set; } = 0.6f;
    [Property] public float CloseAnimTime { get; set; } = 0.35f;

    [RequireComponent] public HeroPoints HeroPoints { get; set; }
    [RequireComponent] public HeroHealth HeroHealth { get; set; }

    protected override void OnStart()
    {
        // Collected only once, so upgrade components added later never appear on a board.
        upgrades = Components.GetAll<IHeroUpgrade>( FindMode.EverythingInSelfAndDescendants )
                             .ToList();

        // The strategy copies these property values here, so editing the properties later does not
        // change how choices are made.
        choiceStrategy = new PriorityWeightedUpgradeChoiceStrategy
        {
            NewUpgradeWeight = NewUpgradeWeight,
            LevelWeightBonus = LevelWeightBonus,
            TopPriorityMultiplier = TopPriorityMultiplier,
            PriorityMultiplier = PriorityMultiplier,
            ExploreChance = ExploreChance,
            HealLowHealthBonus = HealLowHealthBonus,
        };
    }

    /// <summary>
    /// One shared empty list serves as Options whenever no board is open.
    /// </summary>
    static readonly List<HeroUpgradeOption> emptyOptions = new();
    readonly List<IHeroUpgrade> acquiredOrder = new();
    readonly List<AcquiredUpgradeInfo> acquiredUpgrades = new();
    /// <summary>
    /// Starts at -1 so the first read always rebuilds, even when every upgrade is still at level 0.
    /// </summary>
    int acquiredVersion = -1;

    List<IHeroUpgrade> upgrades = new();

    IHeroUpgradeChoiceStrategy choiceStrategy;
    List<IHeroUpgrade> currentBoard;
    List<HeroUpgradeOption> options = emptyOptions;
    IHeroUpgrade chosenUpgrade;
    int chosenIndex = -1;
    int level;
    Phase phase = Phase.Idle;
    TimeUntil phaseTimer;

    protected override void OnUpdate()
    {
        // Idle waits for a full bar; each later phase moves on once its timer has run out.
        switch ( phase )
        {
            case Phase.Idle: tryOpenBoard(); break;
            // A TimeUntil converts to true once its time is up, so a phase holds until its timer
            // expires.
            case Phase.Presenting when phaseTimer: revealChoice(); break;
            case Phase.Chosen when phaseTimer: applyChoice(); break;
            case Phase.Closing when phaseTimer: closeBoard(); break;
        }
    }

    public bool debugFillPointsBar()
    {
        if ( HeroPoints == null ) return false;
        // This sets points exactly to the threshold, bypassing the multiplier, and refuses when
        // the bar is already full.
        if ( HeroPoints.Points >= CurrentThreshold ) return false;

        HeroPoints.setPoints( CurrentThreshold );
        return true;
    }

    public IReadOnlyList<IHeroUpgrade> debugGetUpgrades() => upgrades;

    public bool debugApplyUpgrade( string upgradeName )
    {
        var upgrade = findUpgradeByName( upgradeName );
        // The match ignores case. The upgrade is applied directly, so points and level stay
        // unchanged.
        if ( upgrade == null || !upgrade.CanUpgrade ) return false;

        var before = upgrade.Level;
        upgrade.apply();
        Log.Info( $"[Console] hero upgrade {upgrade.UpgradeName}: lvl {before} -> {upgrade.Level}/{upgrade.MaxLevel}" );
        return true;
    }

    void tryOpenBoard()
    {
        if ( HeroPoints == null ) return;
        if ( HeroPoints.Points < CurrentThreshold ) return;

        var board = buildBoard();
        // With nothing left to offer, the component stays Idle and retries every frame while the
        // bar is full.
        if ( board.Count == 0 ) return;

        currentBoard = board;
        options = buildOptions( board );
        chosenIndex = -1;
        chosenUpgrade = null;

        phase = Phase.Presenting;
        phaseTimer = Sandbox.Game.Random.Float( MinShowTime, MaxShowTime );

        logBoard( board );
    }

    void revealChoice()
    {
        chosenUpgrade = choiceStrategy.choose( currentBoard, HeroHealth );
        // Gives -1 if the strategy returns null or an upgrade that is not on the board, and
        // ChosenIndex then reports -1.
        chosenIndex = currentBoard.IndexOf( chosenUpgrade );

        phase = Phase.Chosen;
        phaseTimer = ChooseAnimTime;
    }

    void applyChoice()
    {
        if ( chosenUpgrade != null )
        {
            var before = chosenUpgrade.Level;
            chosenUpgrade.apply();
            Log.Info(
                $"[Hero board] hero chose {chosenUpgrade.UpgradeName}: lvl {before} -> {chosenUpgrade.Level}/{chosenUpgrade.MaxLevel}" );
        }

        // Any surplus is lost. With threshold 50 and 62 points, the total drops to 0 and the next
        // threshold becomes 75.
        HeroPoints.resetPoints();
        level++;

        phase = Phase.Closing;
        phaseTimer = CloseAnimTime;
    }

    void closeBoard()
    {
        phase = Phase.Idle;
        currentBoard = null;
        options = emptyOptions;
        chosenIndex = -1;
        chosenUpgrade = null;
    }

    List<IHeroUpgrade> buildBoard()
    {
        var pool = availableUpgrades();
        var board = new List<IHeroUpgrade>();

        // Picks without replacement, so the board holds no duplicates and has at most BoardOptions
        // entries, or fewer if the pool is smaller.
        while ( board.Count < BoardOptions && pool.Count > 0 )
        {
            var pick = Sandbox.Game.Random.Int( 0, pool.Count - 1 );
            board.Add( pool[pick] );
            pool.RemoveAt( pick );
        }

        return board;
    }

    List<IHeroUpgrade> availableUpgrades()
    {
        var pool = new List<IHeroUpgrade>();

        foreach ( var upgrade in upgrades )
        {
            // Looks one level ahead: at level 0, upgrades with UnlockScaleLevel 0 or 1 qualify.
            if ( upgrade.UnlockScaleLevel > level + 1 ) continue;
            if ( !upgrade.CanUpgrade ) continue;

            pool.Add( upgrade );
        }

        return pool;
    }

    List<HeroUpgradeOption> buildOptions( List<IHeroUpgrade> board )
    {
        var list = new List<HeroUpgradeOption>();
        foreach ( var upgrade in board )
        {
            list.Add( new HeroUpgradeOption
            {
                Title = upgrade.Title,
                Description = upgrade.Description,
                Emoji = upgrade.Emoji,
                NextLevelPreview = upgrade.NextLevelPreview,
            } );
        }

        return list;
    }

    void logBoard( List<IHeroUpgrade> board )
    {
        Log.Info( $"[Hero board] appeared (progression level {level}, next threshold {CurrentThreshold}). Options:" );
        for ( int i = 0; i < board.Count; i++ )
        {
            var upgrade = board[i];
            Log.Info( $"    {i + 1}. {upgrade.UpgradeName} (lvl {upgrade.Level}/{upgrade.MaxLevel})" );
        }
    }

    IHeroUpgrade findUpgradeByName( string upgradeName ) =>
        upgrades.FirstOrDefault( upgrade => string.Equals( upgrade.UpgradeName, upgradeName,
                                     StringComparison.OrdinalIgnoreCase ) );

    /// <summary>
    /// The sum of all upgrade levels serves as a change marker, so the snapshot is rebuilt only
    /// when that sum differs from the last rebuild.
    /// </summary>
    void refreshAcquiredUpgrades()
    {
        var totalLevels = 0;
        foreach ( var upgrade in upgrades )
            totalLevels += upgrade.Level;

        if ( totalLevels == acquiredVersion ) return;
        acquiredVersion = totalLevels;

        foreach ( var upgrade in upgrades )
        {
            // acquiredOrder keeps the order in which upgrades were first seen with a level.
            // Upgrades found together in one rebuild follow the order of the upgrades list.
            if ( upgrade.Level > 0 && !acquiredOrder.Contains( upgrade ) )
                acquiredOrder.Add( upgrade );
        }

        // Rebuilt from scratch, so each entry carries the current level and stats.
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
                Stats = upgrade.StatLines,
            } );
        }
    }

    public int Level => level;
    /// <summary>
    /// With base 50 and growth 1.5, the thresholds are 50, 75, 112 (from 112.5, rounded to even)
    /// and 169 (from 168.75) for levels 0 to 3.
    /// </summary>
    public int CurrentThreshold => (int)MathF.Round( BasePointsToUpgrade * MathF.Pow( ThresholdGrowth, level ) );

    public float ProgressFraction
    {
        get
        {
            if ( HeroPoints == null || CurrentThreshold <= 0 ) return 0f;
            // Clamping keeps an overfilled bar at 1 until the board resets points.
            return Math.Clamp( (float)HeroPoints.Points / CurrentThreshold, 0f, 1f );
        }
    }

    /// <summary>
    /// Stays true through Presenting, Chosen and Closing, while IsClosing singles out the last of
    /// these.
    /// </summary>
    public bool HasBoard => phase != Phase.Idle;
    public IReadOnlyList<HeroUpgradeOption> Options => options;
    public int ChosenIndex => chosenIndex;
    public bool IsClosing => phase == Phase.Closing;
    public IReadOnlyList<AcquiredUpgradeInfo> AcquiredUpgrades
    {
        get
        {
            // The refresh happens lazily on read, and the same list instance is returned each time
            // with its contents replaced.
            refreshAcquiredUpgrades();
            return acquiredUpgrades;
        }
    }
}
