/*
 * Read-only view of the match mode: the current GameModeType, plus a separate boolean flag for
 * each of its two values, which ILoseCutsceneData does not use.
 */
namespace Sandbox.Main.Prefabs.Game.Match.Flow.BusinessLogic.Interfaces.InterfacesData
{
    public enum GameModeType
    {
        Attack,
        Boss
    }

    public interface IGameModeData
    {
        GameModeType CurrentMode { get; }

        bool IsAttackMode { get; }

        bool IsBossMode { get; }
    }
}
