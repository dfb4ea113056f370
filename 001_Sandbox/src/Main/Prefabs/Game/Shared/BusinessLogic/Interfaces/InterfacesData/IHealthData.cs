/*
 * Read-only health state: current and maximum health as floats, plus a dead flag.
 */
namespace Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Interfaces.InterfacesData
{
    public interface IHealthData
    {
        float CurrentHealth { get; }
        float MaxHealth { get; }
        bool IsDead { get; }
    }
}
