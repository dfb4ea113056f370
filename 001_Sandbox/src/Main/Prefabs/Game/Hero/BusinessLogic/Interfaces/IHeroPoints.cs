/*
 * Write side of hero points: one method that adds an integer value.
 */
namespace Sandbox.Main.Prefabs.Game.Hero.BusinessLogic.Interfaces;

public interface IHeroPoints {
	void addPoints(int value);
}
