/*
 * Draws a billboard above the WorldPickup on the parent GameObject: a resource icon with a
 * quantity badge, or a text title for weapon and ammo pickups that have no icon path.
 * OnTreeFirstBuilt creates the child panels once. OnUpdate reads the pickup every frame, picks
 * icon or text mode, and hides the whole panel when neither applies. SetInteractionOutline is
 * called from outside to toggle the highlight class.
 */
using System;
using System.ComponentModel;
using Sandbox;
using Sandbox.UI;

/// <summary>
/// UI billboard pour pickups au sol : icône + quantité au-dessus de WorldPickup.
/// </summary>
[Description("Affichage au-dessus d’un <span style=\"color: #4EC9B0;\">WorldPickup</span> : icône ressource (sans gros cube 3D) ou texte arme / munitions.")]
public sealed class WorldPickupIconDisplay : PanelComponent
{
	private Panel _icon;
	private Label _title;
	private Label _count;
	/// <summary>
	/// Icon path whose texture is currently applied, so the texture is reloaded only when the path
	/// changes; text mode clears it so a later switch back to icon mode reloads.
	/// </summary>
	private string _lastPath;

	protected override void OnTreeFirstBuilt()
	{
		base.OnTreeFirstBuilt();

		Panel.AddClass("world-pickup-icon");
		Panel.Style.Width = Length.Fraction(1f);
		Panel.Style.Height = Length.Fraction(1f);
		Panel.Style.FlexDirection = FlexDirection.Column;
		Panel.Style.JustifyContent = Justify.Center;
		Panel.Style.AlignItems = Align.Center;
		Panel.Style.PointerEvents = Sandbox.UI.PointerEvents.None;
		Panel.Style.BackgroundColor = Color.Transparent;

		_icon = new Panel { Parent = Panel };
		_icon.AddClass("world-pickup-icon__image");
		_icon.Style.Width = Length.Pixels(72);
		_icon.Style.Height = Length.Pixels(72);

		_title = new Label { Parent = Panel };
		_title.AddClass("world-pickup-icon__title");
		_title.Style.Display = DisplayMode.None;
		_title.Style.TextAlign = TextAlign.Center;
		_title.Style.FontColor = Color.White;
		_title.Style.FontSize = Length.Pixels(26);
		_title.Style.FontWeight = 700;
		_title.Style.WhiteSpace = WhiteSpace.Normal;

		// The badge is a child of the icon, pinned to its bottom-right corner, so hiding the icon
		// in text mode hides the badge too.
		_count = new Label { Parent = _icon };
		_count.Style.Position = Sandbox.UI.PositionMode.Absolute;
		_count.Style.Right = Length.Pixels(4);
		_count.Style.Bottom = Length.Pixels(2);
		_count.Style.FontSize = Length.Pixels(20);
		_count.Style.FontWeight = 900;
		_count.Style.FontColor = Color.White;
	}

	protected override void OnUpdate()
	{
		// The children exist only after OnTreeFirstBuilt, so earlier updates do nothing.
		if (Panel == null || _icon == null || _count == null || _title == null)
			return;

		// The pickup is read from the parent GameObject, not this one; a missing or invalid pickup
		// hides the billboard.
		var pu = GameObject.Parent?.Components.Get<WorldPickup>();
		if (pu == null || !pu.IsValid)
		{
			Panel.Style.Display = DisplayMode.None;
			return;
		}

		var iconPath = ItemUiIcons.TryGetPickupIconPath(pu);
		// Text mode needs both an empty icon path and a weapon or ammo kind, so any other pickup
		// without an icon is hidden by the next check.
		bool showText = string.IsNullOrEmpty(iconPath)
			&& (pu.Kind == ItemGroundKind.Weapon || pu.Kind == ItemGroundKind.Ammo);

		if (string.IsNullOrEmpty(iconPath) && !showText)
		{
			Panel.Style.Display = DisplayMode.None;
			return;
		}

		Panel.Style.Display = DisplayMode.Flex;

		if (showText)
		{
			// A weapon with no id, or ammo with a count of zero or less, hides the billboard
			// rather than showing an empty title.
			if (pu.Kind == ItemGroundKind.Weapon && string.IsNullOrWhiteSpace(pu.WeaponId))
			{
				Panel.Style.Display = DisplayMode.None;
				return;
			}

			if (pu.Kind == ItemGroundKind.Ammo && pu.AmmoCount <= 0)
			{
				Panel.Style.Display = DisplayMode.None;
				return;
			}

			Panel.Style.BackgroundColor = Color.Transparent;
			_icon.Style.Display = DisplayMode.None;
			_icon.Style.BackgroundImage = null;
			_title.Style.Display = DisplayMode.Flex;
			_title.Text = pu.Kind == ItemGroundKind.Weapon
				? WeaponBillboardText(pu)
				: AmmoBillboardText(pu);
			_count.Text = "";
			_lastPath = "";
			return;
		}

		Panel.Style.BackgroundColor = Color.Transparent;
		_title.Style.Display = DisplayMode.None;
		_title.Text = "";
		_icon.Style.Display = DisplayMode.Flex;

		if (iconPath != _lastPath)
		{
			_lastPath = iconPath;
			var tex = ItemUiIcons.LoadTextureCached(iconPath);
			if (tex != null && tex.IsValid)
				_icon.Style.BackgroundImage = tex;
			else
				_icon.Style.BackgroundImage = null;
		}

		// Ammo shown with an icon uses AmmoCount; every other kind uses ResourceCount. Only counts
		// above one get a badge: 3 gives "×3", while 1 or 0 gives an empty badge.
		int q = pu.Kind == ItemGroundKind.Ammo ? pu.AmmoCount : pu.ResourceCount;
		_count.Text = q > 1 ? $"×{q}" : "";
	}

	[Description("Contour blanc 2D (même intention que <span style=\"color: #4EC9B0;\">InteractableBase</span>.<span style=\"color: #DCDCAA;\">SetInteractionHighlight</span>(<span style=\"color: #86C691;\">bool</span>) sur mesh).")]
	public void SetInteractionOutline(bool highlighted)
	{
		if (Panel == null)
			return;

		if (highlighted)
			Panel.AddClass("interaction-outline");
		else
			Panel.RemoveClass("interaction-outline");
	}

	private static string WeaponBillboardText(WorldPickup pu)
	{
		// Falls back from the data's display name to the raw weapon id, then to "?".
		var shortName = WeaponData.GetById(pu.WeaponId ?? "")?.DisplayName ?? pu.WeaponId ?? "?";
		if (pu.MagazineAmmo > 0)
			return $"{shortName}\n{pu.MagazineAmmo} coups";
		return shortName;
	}

	private static string AmmoBillboardText(WorldPickup pu)
	{
		var label = AmmoKindLabel(pu.AmmoTypeOrdinal);
		return $"{label}\n×{pu.AmmoCount}";
	}

	private static string AmmoKindLabel(int ordinal)
	{
		// Ordinals outside AmmoType, and defined values not listed below, both get the generic
		// label.
		if (!Enum.IsDefined(typeof(AmmoType), ordinal))
			return "Munitions";

		return (AmmoType)ordinal switch
		{
			AmmoType.Legere => "Légères",
			AmmoType.Moyen => "Moyennes",
			AmmoType.Pompe => "Pompe",
			AmmoType.Lourd => "Lourdes",
			AmmoType.Fleche => "Flèches",
			_ => "Munitions",
		};
	}
}
