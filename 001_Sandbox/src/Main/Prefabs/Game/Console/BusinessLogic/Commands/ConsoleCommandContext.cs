/*
 * Bundles the gameplay components a console command may act on into one read-only object that is
 * handed to the command registry. DebugConsoleState builds a new instance for every submitted
 * line, using the references it found when it started. The context therefore reflects whatever
 * components were located at that time. Any of these references may be null when the scene had no
 * such component.
 */
using Sandbox.Main.Prefabs.Game.Bosses.Shared.BusinessLogic.Interfaces;
using Sandbox.Main.Prefabs.Game.Bosses.Shared.BusinessLogic.Interfaces.InterfacesData;
using Sandbox.Main.Prefabs.Game.Console.BusinessLogic.Interfaces;
using Sandbox.Main.Prefabs.Game.Crate.BusinessLogic.Interfaces.Commands;
using Sandbox.Main.Prefabs.Game.GameState.BusinessLogic.Interfaces;
using Sandbox.Main.Prefabs.Game.GameState.BusinessLogic.Interfaces.Commands;
using Sandbox.Main.Prefabs.Game.Hero.BusinessLogic.Interfaces.Commands;
using Sandbox.Main.Prefabs.Game.Match.Flow.BusinessLogic.Interfaces.Commands;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Interfaces.Commands;

namespace Sandbox.Main.Prefabs.Game.Console.BusinessLogic.Commands;

/// <summary>
/// Снимок целей для консольных команд (актуальные компоненты на момент выполнения).
/// </summary>
public sealed class ConsoleCommandContext : IConsoleCommandContext
{
    /// <summary>
    /// Stores each reference exactly as given, with no null checks. A command reading a property
    /// can therefore get null and must handle it.
    /// </summary>
    public ConsoleCommandContext(
        IGameWinCommands gameWin,
        IHeroProgressionCommands heroProgression,
        IHeroMovementCommands heroMovement,
        IEnemyStateCommands enemyState,
        IEnemyPoints enemyPoints,
        IBossSummonInput bossSummon,
        IBossSummonData bossSummonData,
        ICrateSpawnCommands crateSpawn,
        ITaggedHealthCommands taggedHealth)
    {
        gameWinRef = gameWin;
        heroProgressionRef = heroProgression;
        heroMovementRef = heroMovement;
        enemyStateRef = enemyState;
        enemyPointsRef = enemyPoints;
        bossSummonRef = bossSummon;
        bossSummonDataRef = bossSummonData;
        crateSpawnRef = crateSpawn;
        taggedHealthRef = taggedHealth;
    }

    /// <summary>
    /// Readonly, so the set of targets stays fixed for the lifetime of one context.
    /// </summary>
    private readonly IGameWinCommands gameWinRef;
    private readonly IHeroProgressionCommands heroProgressionRef;
    private readonly IHeroMovementCommands heroMovementRef;
    private readonly IEnemyStateCommands enemyStateRef;
    private readonly IEnemyPoints enemyPointsRef;
    private readonly IBossSummonInput bossSummonRef;
    private readonly IBossSummonData bossSummonDataRef;
    private readonly ICrateSpawnCommands crateSpawnRef;
    private readonly ITaggedHealthCommands taggedHealthRef;

    /// <summary>
    /// Each getter returns its field unchanged, exposing the targets through
    /// IConsoleCommandContext.
    /// </summary>
    public IGameWinCommands GameWin => gameWinRef;
    public IHeroProgressionCommands HeroProgression => heroProgressionRef;
    public IHeroMovementCommands HeroMovement => heroMovementRef;
    public IEnemyStateCommands EnemyState => enemyStateRef;
    public IEnemyPoints EnemyPoints => enemyPointsRef;
    public IBossSummonInput BossSummon => bossSummonRef;
    /// <summary>
    /// DebugConsoleState fills this with the boss summon component cast to IBossSummonData, so it
    /// is null when that component does not implement the interface.
    /// </summary>
    public IBossSummonData BossSummonData => bossSummonDataRef;
    public ICrateSpawnCommands CrateSpawn => crateSpawnRef;
    public ITaggedHealthCommands TaggedHealth => taggedHealthRef;
}
