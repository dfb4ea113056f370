/*
 * Exposes the hummer's hit strength as one read-only integer.
 */
namespace Sandbox.Main.Prefabs.Game.Hummer.BusinessLogic.Interfaces.InterfacesData;

public interface IHummerHitData {
	int HitStrength { get; }
}
