using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sandbox.Main.Prefabs.Game.GameState.BusinessLogic.Upgrades;

/// <summary>
/// Buffs the player's hammer: wider hit radius and more damage stacked per level,
/// plus faster strikes.
/// </summary>
public sealed class HummerUpgrade : EnemyUpgrade {
    /// <summary>
    /// Fraction of the current hit radius added per level (0.5 = +50%).
    /// </summary>
    [Property] public float RadiusMultiplierPerLevel { get; set; } = 0.5f;

    /// <summary>
    /// Fraction of the current hit strength added per level (1 = +100%).
    /// </summary>
    [Property] public float StrengthMultiplierPerLevel { get; set; } = 1f;

    /// <summary>
    /// Percent of cooldown removed per level (10 = strikes are 10% faster).
    /// </summary>
    [Property, Title("Cooldown Reduction Percent Per Level")]
    [DefaultValue(10f)]
    public float CooldownReductionPercentPerLevel { get; set; } = 10f;

    protected override void applyEffect() {
        var hummer = findHummer();
        // Warns and skips the buff, but apply() still raises the level.
        if (hummer == null) {
            Log.Warning("[HummerUpgrade] Hummer not found in scene");
            return;
        }

        hummer.applyUpgrade(RadiusMultiplierPerLevel, StrengthMultiplierPerLevel, CooldownReductionPercentPerLevel);
    }

    protected override IReadOnlyList<UpgradeStat> statsForLevel(int statLevel) {
        var hummer = findHummer();
        if (hummer == null) {
            return emptyStats;
        }

        // The hammer's live values already include applied levels, so only levels beyond Level are
        // compounded. StatLines therefore shows current values.
        var compoundLevels = Math.Max(0, statLevel - Level);
        var strength = hummer.HitStrength;
        var radius = hummer.HitRadius;
        var cooldown = hummer.StrikeCooldown;

        for (var i = 0; i < compoundLevels; i++) {
            // Strength 10 at multiplier 1 previews 20, then 40. It never drops below 1.
            strength = Math.Max(1, (int)MathF.Round(strength * (1f + StrengthMultiplierPerLevel)));
            // A zero radius is treated as 1 so it can grow: 1 × 1.5 rounds to 2.
            radius = MathF.Round((radius <= 0f ? 1f : radius) * (1f + RadiusMultiplierPerLevel));
            // A 1 s cooldown at 10% previews 0.9 s, floored at MinStrikeCooldown.
            cooldown = MathF.Max(hummer.MinStrikeCooldown, cooldown * (1f - CooldownReductionPercentPerLevel / 100f));
        }

        return new List<UpgradeStat> {
            new() { Label = "Сила удара", Value = UpgradeStatFormat.number(strength) },
            new() { Label = "Радиус удара", Value = UpgradeStatFormat.number(radius) },
            new() { Label = "Перезарядка", Value = UpgradeStatFormat.seconds(cooldown) },
        };
    }

    private Hummer.BusinessLogic.Hummer findHummer() {
        return Scene.GetAllComponents<Hummer.BusinessLogic.Hummer>().FirstOrDefault();
    }

    public override string UpgradeName => "Hummer";

    public override string Title => "Кувалда";

    public override string Description => "Молот бьёт сильнее, шире и чаще";

    public override string Emoji => "🔨";
}
