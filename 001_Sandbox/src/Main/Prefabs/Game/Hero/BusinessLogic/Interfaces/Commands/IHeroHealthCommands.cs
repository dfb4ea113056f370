/*
 * Hero health changes: raise max health by an amount, scale it by a factor, heal, and multiply the
 * regeneration rate.
 */
namespace Sandbox.Main.Prefabs.Game.Hero.BusinessLogic.Interfaces.Commands;

public interface IHeroHealthCommands {
	void increaseMaxHealth(float extraMaxHealth);
	void scaleMaxHealth(float factor);
	void heal(float healValue);
	void multiplyRegenerationRate(float multiplierPerLevel);
}
