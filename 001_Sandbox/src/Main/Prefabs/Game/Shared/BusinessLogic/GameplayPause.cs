/*
 * Reports whether gameplay is paused by reading the first IGamePauseData in the scene; a null
 * scene or no such component counts as not paused.
 */
using Sandbox.Main.Prefabs.Game.Match.Flow.BusinessLogic.Interfaces.InterfacesData;
using System.Linq;

namespace Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;

public static class GameplayPause
{
    public static bool IsActive(Scene? scene)
    {
        if (scene is null)
            return false;

        IGamePauseData? gamePause = scene.GetAllComponents<IGamePauseData>().FirstOrDefault();
        return gamePause?.IsPaused == true;
    }
}
