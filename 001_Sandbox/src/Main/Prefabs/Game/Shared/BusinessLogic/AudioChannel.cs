/*
 * Enumerates the two audio channels a sound can go to: Sounds and Music.
 */
namespace Sandbox.Main.Prefabs.Game.Shared.BusinessLogic
{
    public enum AudioChannel
    {
        Sounds,
        Music
    }
}
