/*
 * Shared read-only cutscene state that ILoseCutsceneData extends: active and finished flags, plus
 * UI fade, music volume and blackout fractions.
 */
namespace Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Interfaces.InterfacesData
{
    public interface ICutsceneEffectsData
    {
        bool IsActive { get; }
        bool IsFinished { get; }
        float UiFadeFraction { get; }
        float MusicVolumeFraction { get; }
        float BlackoutFraction { get; }
    }
}
