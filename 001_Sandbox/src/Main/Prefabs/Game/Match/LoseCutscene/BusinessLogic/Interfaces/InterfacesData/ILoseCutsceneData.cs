/*
 * Read-only lose-cutscene state: it inherits the shared effect values from ICutsceneEffectsData
 * and adds an end-screen flag, an end-screen float fraction and a rocket-burning flag.
 */
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Interfaces.InterfacesData;

namespace Sandbox.Main.Prefabs.Game.Match.LoseCutscene.BusinessLogic.Interfaces.InterfacesData
{
    public interface ILoseCutsceneData : ICutsceneEffectsData
    {
        bool IsEndScreenActive { get; }
        float EndScreenFraction { get; }
        bool IsRocketBurning { get; }
    }
}
