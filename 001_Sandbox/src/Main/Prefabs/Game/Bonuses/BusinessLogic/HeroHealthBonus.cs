/*
 * Heals a hero by a random amount between the configured bounds, skipping heroes with no
 * health-command component on themselves or their descendants.
 */
#nullable enable

using Sandbox;

using Sandbox.Main.Prefabs.Game.Hero.BusinessLogic.Interfaces.Commands;


namespace Sandbox.Main.Prefabs.Game.Bonuses.BusinessLogic;


public sealed class HeroHealthBonus: Bonus
{
	[Property, DefaultValue(50f)]
	public float MinHealAmount { get; set; } = 50f;

	[Property, DefaultValue(200f)]
	public float MaxHealAmount { get; set; } = 200f;


	protected override void applyToHero(GameObject hero)
	{
		var commands = hero.Components.Get<IHeroHealthCommands>(FindMode.EverythingInSelfAndDescendants);
		if (commands is null)
			return;

		// Ordering the bounds lets reversed settings work: Min 200 with Max 50 still rolls within
		// 50..200.
		var sanitizedMinHealAmount = MathF.Min(MinHealAmount, MaxHealAmount);
		var sanitizedMaxHealAmount = MathF.Max(MinHealAmount, MaxHealAmount);

		var rolledAmount = Sandbox.Game.Random.Float(sanitizedMinHealAmount, sanitizedMaxHealAmount);

		commands.heal(rolledAmount);
	}

	/// <summary>
	/// Matches the upper bound the roll uses, even when the two properties are reversed.
	/// </summary>
	public float EffectiveMaxHealAmount => MathF.Max(MinHealAmount, MaxHealAmount);
	public override string BonusName => "HeroHealth";
}
