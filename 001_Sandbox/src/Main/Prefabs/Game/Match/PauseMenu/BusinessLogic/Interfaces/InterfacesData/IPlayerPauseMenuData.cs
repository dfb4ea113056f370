/*
 * Read-only pause menu state: whether a pause was requested, the panel's float fraction, and
 * whether the menu is visible.
 */
namespace Sandbox.Main.Prefabs.Game.Match.PauseMenu.BusinessLogic.Interfaces.InterfacesData
{
    public interface IPlayerPauseMenuData
    {
        bool IsPauseRequested { get; }
        float PanelFraction { get; }
        bool IsVisible { get; }
    }
}
