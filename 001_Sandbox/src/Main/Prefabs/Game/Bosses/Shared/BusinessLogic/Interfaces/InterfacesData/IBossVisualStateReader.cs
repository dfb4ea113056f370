/*
 * Read-only state for presenting a boss: dead, moving and dashing flags, planar velocity, last
 * attack direction, and integer attack and dash sequence counters.
 */
namespace Sandbox.Main.Prefabs.Game.Bosses.Shared.BusinessLogic.Interfaces.InterfacesData;

public interface IBossVisualStateReader {
	bool IsDead { get; }
	bool IsMoving { get; }
	bool IsDashing { get; }
	Vector3 PlanarVelocity { get; }
	int AttackSequence { get; }
	int DashSequence { get; }
	Vector3 LastAttackDirection { get; }
}
