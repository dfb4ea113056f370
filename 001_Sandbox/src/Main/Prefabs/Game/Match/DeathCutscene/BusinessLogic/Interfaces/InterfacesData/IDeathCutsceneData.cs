using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Interfaces.InterfacesData;

namespace Sandbox.Main.Prefabs.Game.Match.DeathCutscene.BusinessLogic.Interfaces.InterfacesData
{
    /// <summary>
    /// Inherits the shared effect fractions, so the match flow reads IsFinished from it.
    /// </summary>
    public interface IDeathCutsceneData : ICutsceneEffectsData
    {
    }
}
