/*
 * Read-only click progress for a cocoon: clicks counted, clicks required, and a setup flag.
 */
namespace Sandbox.Main.Prefabs.Game.Mobs.Cocoon.BusinessLogic.Interfaces.InterfacesData
{
    public interface ICocoonHitData
    {
        int ClickCount { get; }
        int ClicksRequired { get; }
        bool IsSetup { get; }
    }
}
