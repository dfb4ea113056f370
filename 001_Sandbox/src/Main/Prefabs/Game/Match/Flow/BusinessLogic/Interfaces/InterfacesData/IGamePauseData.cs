/*
 * Read-only contract that reports through one flag whether the match is currently paused.
 */
namespace Sandbox.Main.Prefabs.Game.Match.Flow.BusinessLogic.Interfaces.InterfacesData
{
    public interface IGamePauseData
    {
        bool IsPaused { get; }
    }
}
