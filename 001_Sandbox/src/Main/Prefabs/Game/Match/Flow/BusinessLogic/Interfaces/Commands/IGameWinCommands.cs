/*
 * Contract exposing a single parameterless, void win command for match flow callers.
 */
namespace Sandbox.Main.Prefabs.Game.Match.Flow.BusinessLogic.Interfaces.Commands
{
    public interface IGameWinCommands
    {
        void win( );
    }
}
