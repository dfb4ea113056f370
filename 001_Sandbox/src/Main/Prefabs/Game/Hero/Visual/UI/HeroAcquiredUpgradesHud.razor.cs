/*
 * Draws the player hero's acquired upgrades as a grid of squares anchored to the top-right of the
 * screen, each with an emoji icon, a level bar and a hover tooltip. Each update looks for the
 * upgrade data on the first object tagged "player" and keeps it once found; until then the list is
 * empty and only the root element renders. BuildHash folds the layout settings and each upgrade's
 * title and levels into one value, so a change in any of them gives a new hash.
 */
using Sandbox.Main.Prefabs.Game.Hero.BusinessLogic.Interfaces.InterfacesData;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Interfaces.InterfacesData;
using System.Collections.Generic;
using System.Globalization;

namespace Sandbox.Main.Prefabs.Game.Hero.Visual.UI;
public class HeroAcquiredUpgradesHud : PanelComponent
{
	/// <summary>
	/// Used as the number of squares stacked in each column before a new column starts.
	/// </summary>
	[Property, Group("LAYOUT"), Title("Squares Per Column"), Range(1, 12), DefaultValue(4)]
	public int MaxRows { get; set; } = 4;
	[Property, Group("LAYOUT"), DefaultValue(48f)]
	public float CellSize { get; set; } = 48f;
	[Property, Group("LAYOUT"), DefaultValue(8f)]
	public float CellGap { get; set; } = 8f;
	[Property, Group("LAYOUT"), DefaultValue(8f)]
	public float BarHeight { get; set; } = 8f;
	[Property, Group("PLACEMENT"), DefaultValue(84f)]
	public float TopOffset { get; set; } = 84f;
	[Property, Group("PLACEMENT"), DefaultValue(24f)]
	public float RightOffset { get; set; } = 24f;
	protected override void OnUpdate()
	{
		base.OnUpdate();
		// Retried every update until a data source is found, then cached.
		ensureReferences();
	}
	protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "root");
		for (int index = 0; index < Upgrades.Count; index++)
		{
			AcquiredUpgradeInfo item = Upgrades[index];
			builder.OpenElement(1, "div");
			builder.AddAttribute(2, "class", "cell");
			builder.AddAttribute(3, "style", getCellStyle(index));
			builder.OpenElement(4, "div");
			builder.AddAttribute(5, "class", "icon");
			builder.AddAttribute(6, "style", IconStyle);
			builder.AddContent(7, item.Emoji);
			builder.CloseElement();
			builder.AddMarkupContent(8, "\n\t\t\t");
			builder.OpenElement(9, "div");
			builder.AddAttribute(10, "class", "bar");
			builder.AddAttribute(11, "style", BarStyle);
			builder.OpenElement(12, "div");
			builder.AddAttribute(13, "class", "bar-fill");
			builder.AddAttribute(14, "style", getBarFillStyle(item));
			builder.CloseElement();
			builder.CloseElement();
			builder.AddMarkupContent(15, "\n\n\t\t\t");
			builder.OpenElement(16, "div");
			builder.AddAttribute(17, "class", "tooltip");
			builder.AddAttribute(18, "style", TooltipStyle);
			builder.OpenElement(19, "div");
			builder.AddAttribute(20, "class", "tooltip-title");
			builder.AddContent(21, item.Title);
			builder.CloseElement();
			builder.AddMarkupContent(22, "\n\t\t\t\t");
			builder.OpenElement(23, "div");
			builder.AddAttribute(24, "class", "tooltip-desc");
			builder.AddContent(25, item.Description);
			builder.CloseElement();
			// Stats may be null, in which case no stat lines are drawn.
			if (item.Stats is not null)
			{
				foreach (string stat in item.Stats)
				{
					builder.OpenElement(26, "div");
					builder.AddAttribute(27, "class", "tooltip-stat");
					builder.AddContent(28, stat);
					builder.CloseElement();
				}
			}
			builder.OpenElement(29, "div");
			builder.AddAttribute(30, "class", "tooltip-level");
			builder.AddContent(31, item.Level);
			builder.AddContent(32, "/");
			builder.AddContent(33, item.MaxLevel);
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
		}
		builder.CloseElement();
	}
	protected override int BuildHash()
	{
		int hash = System.HashCode.Combine(MaxRows, CellSize, CellGap, BarHeight, TopOffset, RightOffset);
		foreach (AcquiredUpgradeInfo item in Upgrades)
			hash = System.HashCode.Combine(hash, item.Title, item.Level, item.MaxLevel);
		return hash;
	}
	private void ensureReferences()
	{
		if (upgradesData is not null)
			return;
		// Only the first tagged object is tried; if it lacks the component, the field stays null
		// and the next update tries again.
		foreach (GameObject player in Scene.FindAllWithTag("player"))
		{
			upgradesData = player.Components.Get<IHeroAcquiredUpgradesData>(FindMode.EverythingInSelfAndDescendants);
			return;
		}
	}
	private string getCellStyle(int index)
	{
		// Values below 1 are treated as 1, which avoids a division by zero.
		int cols = MaxRows < 1 ? 1 : MaxRows;
		// Ceiling division gives the column count: 5 upgrades at 4 per column makes 2 columns.
		// Index 4 is column 1, row 0, so x = 24 + 0 × 56 = 24 with the defaults, and the last
		// column sits at the right edge while earlier columns move left.
		int numCols = (Upgrades.Count + cols - 1) / cols;
		int col = index / cols;
		int row = index % cols;
		float x = RightOffset + (numCols - 1 - col) * (CellSize + CellGap);
		float y = TopOffset + row * (CellSize + BarHeight + CellGap);
		return $"top: {f(y)}px; right: {f(x)}px; width: {f(CellSize)}px; height: {f(CellSize + BarHeight)}px;";
	}
	private string getBarFillStyle(AcquiredUpgradeInfo upgrade)
	{
		// Bar color goes from red (level 1) to green (max level)
		float t = upgrade.MaxLevel <= 1 ? 1f : (upgrade.Level - 1f) / (upgrade.MaxLevel - 1f);
		t = System.Math.Clamp(t, 0f, 1f);
		int redChannel = (int)(220f + -160f * t);
		int greenChannel = (int)(40f + (200f - 40f) * t);
		// A MaxLevel of 0 or less gives an empty bar.
		float pct = upgrade.MaxLevel <= 0 ? 0f : (float)upgrade.Level / upgrade.MaxLevel;
		return $"width: {f(pct * 100f)}%; background-color: rgb( {redChannel}, {greenChannel}, 40 );";
	}
	/// <summary>
	/// Invariant culture keeps the decimal point a dot in CSS whatever the locale. "0.##" drops
	/// trailing zeros, so 48 gives "48" and 28.8 gives "28.8".
	/// </summary>
	private static string f(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);
	private static readonly List<AcquiredUpgradeInfo> emptyUpgrades = [];
	private IHeroAcquiredUpgradesData? upgradesData;
	private IReadOnlyList<AcquiredUpgradeInfo> Upgrades => upgradesData?.AcquiredUpgrades ?? emptyUpgrades;
	private string IconStyle => $"width: 100%; height: {f(CellSize)}px; font-size: {f(CellSize * 0.6f)}px;";
	private string BarStyle => "height: " + f(BarHeight) + "px;";
	/// <summary>
	/// Places the tooltip 6px below the cell's icon and bar.
	/// </summary>
	private string TooltipStyle => "top: " + f(CellSize + BarHeight + 6f) + "px; right: 0px;";
}
