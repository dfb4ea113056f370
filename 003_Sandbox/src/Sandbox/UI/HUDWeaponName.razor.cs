/*
 * Shows the local player's current weapon name and an ammo line. Each update clears both texts,
 * then finds the inventory and weapon controller on the player. It fills the texts only when the
 * controller's current slot indexes an equipped weapon, and the ammo label is rendered only when
 * its text is non-empty.
 */
using System;
using Sandbox;
using Sandbox.UI;

namespace Sandbox.UI;

public class HUDWeaponName : PanelComponent, IUpdateSubscriber
{
	private string _weaponNameText = "";
	private string _ammoText = "";
	private bool _visible;

	protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
	{
		__builder.OpenElement(0, "root");
		__builder.AddAttribute(1, "class", "hud-weapon-name");
		__builder.AddAttribute(2, "style", "display: " + (_visible ? "flex" : "none"));
		__builder.OpenElement(3, "label");
		__builder.AddContent(4, _weaponNameText);
		__builder.CloseElement();
		if (_ammoText != "")
		{
			__builder.OpenElement(5, "label");
			__builder.AddAttribute(6, "class", "ammo");
			__builder.AddContent(7, _ammoText);
			__builder.CloseElement();
		}
		__builder.CloseElement();
	}

	protected override int BuildHash() => HashCode.Combine(_visible, _weaponNameText, _ammoText);

	protected override void OnUpdate()
	{
		var player = HUDHelper.GetLocalPlayer(Scene);
		var inv = player?.Components.Get<PlayerInventory>(FindMode.InSelf | FindMode.InChildren);
		var wc = player?.Components.Get<PlayerWeaponController>(FindMode.InSelf | FindMode.InChildren);
		_visible = player != null;
		_weaponNameText = "";
		_ammoText = "";
		// A negative slot or one at or past the array length leaves both texts empty, so only an
		// empty name label is drawn.
		if (inv != null && wc != null && wc.CurrentSlot >= 0 && wc.CurrentSlot < inv.EquippedWeapons.Length)
		{
			var item = inv.EquippedWeapons[wc.CurrentSlot];
			var w = item?.Weapon;
			if (w != null)
			{
				_weaponNameText = w.DisplayName;
				// Melee weapons show a fixed label, the weapon with Id "Bow" shows only its
				// reserve count, and every other weapon shows magazine/capacity and then reserve,
				// e.g. "12/30 | 90".
				if (w.FireType == WeaponFireType.Melee)
					_ammoText = "Mêlée";
				else if (string.Equals(w.Id, "Bow", StringComparison.Ordinal))
					_ammoText = $"{inv.GetAmmoCount(w.AmmoType)} flèches";
				else
					_ammoText = $"{item.MagazineAmmo}/{w.MagazineCapacity} | {inv.GetAmmoCount(w.AmmoType)}";
			}
		}
		StateHasChanged();
	}
}
