/*
 * Formats upgrade numbers with invariant culture and at most two decimals: 1.256 gives 1.26,
 * bonus(-3) gives -3, bonus(0) gives +0.
 */
using System.Globalization;

namespace Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;

public static class UpgradeStatFormat
{
    public static string number(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);
    public static string bonus(float value) => value < 0f ? "-" + number(-value) : "+" + number(value);
    public static string factorText(float factor) => "×" + number(factor);
    public static string seconds(float value) => number(value) + " с";
}
