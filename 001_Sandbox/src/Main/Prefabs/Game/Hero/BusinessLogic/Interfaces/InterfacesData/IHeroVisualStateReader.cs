/*
 * Has the same getters as IBossVisualStateReader plus IsWalkPaused, giving hero presentation a
 * read-only view of movement, dash and attack state, including the integer attack and dash
 * sequence counters.
 */
namespace Sandbox.Main.Prefabs.Game.Hero.BusinessLogic.Interfaces.InterfacesData;

public interface IHeroVisualStateReader {
	bool IsDead { get; }
	bool IsMoving { get; }
	bool IsDashing { get; }
	bool IsWalkPaused { get; }
	Vector3 PlanarVelocity { get; }
	int AttackSequence { get; }
	int DashSequence { get; }
	Vector3 LastAttackDirection { get; }
}
