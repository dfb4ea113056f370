/*
 * Contract for switching the match mode to one of the GameModeType values, Attack or Boss, through
 * setMode.
 */
using Sandbox.Main.Prefabs.Game.Match.Flow.BusinessLogic.Interfaces.InterfacesData;

namespace Sandbox.Main.Prefabs.Game.Match.Flow.BusinessLogic.Interfaces
{
    public interface IGameModeCommands
    {
        void setMode( GameModeType mode );
    }
}
