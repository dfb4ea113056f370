using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Interfaces.InterfacesData;

namespace Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;

/// <summary>
/// Глобальная пауза на время проигрывания кат-сцены. IsActive — true, пока есть хотя бы один активный ICutsceneEffectsData.
/// </summary>
public static class CutscenePause
{
    public static bool IsActive(Scene? scene)
    {
        if (scene is null)
            return false;

        // One active effect is enough. A null scene or a scene with no effects counts as not
        // paused.
        foreach (var c in scene.GetAllComponents<ICutsceneEffectsData>())
        {
            if (c.IsActive)
                return true;
        }

        return false;
    }
}
