/*
 * Read-only timer state given as remaining seconds, a display string and a finished flag.
 */
namespace Sandbox.Main.Prefabs.Game.Match.Timer.BusinessLogic.Interfaces.InterfacesData
{
    public interface ITimerData
    {
        float RemainingSeconds { get; }
        string DisplayTime { get; }
        bool IsFinished { get; }
    }
}
