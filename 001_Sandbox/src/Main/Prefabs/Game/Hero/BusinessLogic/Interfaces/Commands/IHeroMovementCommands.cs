/*
 * Pauses and resumes hero walking, with each call returning a bool, while IsWalkPaused exposes the
 * current state.
 */
namespace Sandbox.Main.Prefabs.Game.Hero.BusinessLogic.Interfaces.Commands;

public interface IHeroMovementCommands {
	bool IsWalkPaused { get; }
	bool stopWalk();
	bool resumeWalk();
}
