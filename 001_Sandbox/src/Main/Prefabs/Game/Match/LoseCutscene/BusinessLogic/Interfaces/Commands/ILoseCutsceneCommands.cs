/*
 * Contract for starting the lose cutscene; play hands a bool result back to its caller.
 */
namespace Sandbox.Main.Prefabs.Game.Match.LoseCutscene.BusinessLogic.Interfaces.Commands
{
    public interface ILoseCutsceneCommands
    {
        bool play( );
    }
}
