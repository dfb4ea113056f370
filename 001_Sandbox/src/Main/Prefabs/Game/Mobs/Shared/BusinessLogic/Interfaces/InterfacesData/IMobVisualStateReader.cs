/*
 * Read-only mob state for visuals: dead and moving flags, a planar velocity vector, and an integer
 * attack sequence.
 */
namespace Sandbox.Main.Prefabs.Game.Mobs.Shared.BusinessLogic.Interfaces.InterfacesData
{
    public interface IMobVisualStateReader
    {
        bool IsDead { get; }
        bool IsMoving { get; }
        Vector3 PlanarVelocity { get; }
        int AttackSequence { get; }
    }
}
