/*
 * Gathers the game services a console command may use into the one context object that
 * IConsoleCommand.execute receives. Through it a command reaches game win, hero progression and
 * movement, enemy state and points, boss summon input and data, crate spawning and tagged health.
 * Every member is a get-only property, so a command can use these services but cannot replace
 * them.
 */
using Sandbox.Main.Prefabs.Game.Bosses.Shared.BusinessLogic.Interfaces;
using Sandbox.Main.Prefabs.Game.Bosses.Shared.BusinessLogic.Interfaces.InterfacesData;
using Sandbox.Main.Prefabs.Game.Console.BusinessLogic.Interfaces.Commands;
using Sandbox.Main.Prefabs.Game.Crate.BusinessLogic.Interfaces.Commands;
using Sandbox.Main.Prefabs.Game.GameState.BusinessLogic.Interfaces;
using Sandbox.Main.Prefabs.Game.GameState.BusinessLogic.Interfaces.Commands;
using Sandbox.Main.Prefabs.Game.Hero.BusinessLogic.Interfaces.Commands;
using Sandbox.Main.Prefabs.Game.Match.Flow.BusinessLogic.Interfaces.Commands;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Interfaces.Commands;
using Sandbox.Main.Prefabs.Game.Hero.BusinessLogic.Interfaces;

namespace Sandbox.Main.Prefabs.Game.Console.BusinessLogic.Interfaces;

public interface IConsoleCommandContext {
	IGameWinCommands GameWin { get; }
	IHeroProgressionCommands HeroProgression { get; }
	IHeroMovementCommands HeroMovement { get; }
	IEnemyStateCommands EnemyState { get; }
	IEnemyPoints EnemyPoints { get; }
	/// <summary>
	/// Summon input and its read-only data view are separate members, so a command can read summon
	/// state without sending input.
	/// </summary>
	IBossSummonInput BossSummon { get; }
	IBossSummonData BossSummonData { get; }
	ICrateSpawnCommands CrateSpawn { get; }
	ITaggedHealthCommands TaggedHealth { get; }
}
