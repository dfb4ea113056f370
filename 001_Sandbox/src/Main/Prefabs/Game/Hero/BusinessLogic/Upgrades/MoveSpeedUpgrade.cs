/*
 * Upgrade that multiplies the hero's HeroMovement speed by SpeedMultiplierPerLevel on each
 * application. It skips the step if that component is absent and previews the compounded speed
 * factor for a level.
 */
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;

namespace Sandbox.Main.Prefabs.Game.Hero.BusinessLogic.Upgrades;

public sealed class MoveSpeedUpgrade : HeroUpgrade
{
	[Property] [DefaultValue( 1.2f )] public float SpeedMultiplierPerLevel { get; set; } = 1.2f;

	protected override void applyEffect()
	{
		var movement = findOnHero<HeroMovement>();
		if ( movement is null ) return;
		movement.multiplyMoveSpeed( SpeedMultiplierPerLevel );
	}

	protected override IReadOnlyList<UpgradeStat> statsForLevel( int statLevel )
	{
		// The factor compounds, so with the default 1.2, level 3 shows 1.2³ ≈ 1.73.
		var speedFactor = MathF.Pow( SpeedMultiplierPerLevel, statLevel );
		return new List<UpgradeStat>
		{
			new() { Label = "Скорость", Value = UpgradeStatFormat.factorText( speedFactor ) }
		};
	}

	public override string UpgradeName => "MoveSpeed";
	public override string Title => "Ускорение";
	public override string Description => "Увеличивает скорость перемещения";
	public override string Emoji => "💨";
}
