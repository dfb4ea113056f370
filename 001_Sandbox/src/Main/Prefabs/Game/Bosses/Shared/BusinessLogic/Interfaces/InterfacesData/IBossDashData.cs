/*
 * Read-only view of a boss's dash state: a charge fraction, a recharging flag and a dashing flag,
 * with no setters.
 */
namespace Sandbox.Main.Prefabs.Game.Bosses.Shared.BusinessLogic.Interfaces.InterfacesData;

public interface IBossDashData {
    float DashChargeFraction { get; }
    bool IsDashRecharging { get; }
    bool IsDashing { get; }
}
