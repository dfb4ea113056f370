using System;
using System.Collections.Generic;
using Sandbox;

/// <summary>
/// Inventory and 2 equipped weapon slots. Lives on the player; filled with 4 weapons at start.
/// </summary>
public sealed class PlayerInventory : Component
{
	public const int MaxDeclaredInventorySlots = 25;
	/// <summary>Two weapon slots (0 and 1).</summary>
	public const int EquippedWeaponCount = 2;

	[Property]
	[DefaultValue(25)]
	public int InventorySlotCount { get; set; } = 25;

	/// <summary>Weapons (<see cref="WeaponCatalog"/> ids) given at start.</summary>
	[Property]
	public List<string> StartingWeaponIds { get; set; } = ["Pistol", "Shotgun", "AR", "Sniper"];

	/// <summary>Main inventory slots (index 0..InventorySlotCount-1).</summary>
	public List<InventoryItem> InventorySlots { get; private set; }

	/// <summary>Equipped weapons: index 0 = slot 1, index 1 = slot 2.</summary>
	public InventoryItem[] EquippedWeapons { get; private set; }

	/// <summary>Nombre de munitions d'un type donné (en comptant les items dans l'inventaire).</summary>
	public int GetAmmoCount( AmmoType type )
	{
		var n = 0;
		var resId = GetAmmoResourceId( type );
		foreach ( var it in InventorySlots )
		{
			if ( it?.IsAmmo == true && it.AmmoType == type )
				n += it.AmmoCount;
			else if ( it?.IsResource == true && string.Equals( GameItemCatalog.NormalizeResourceId( it.ResourceId ), resId, StringComparison.Ordinal ) )
				n += it.ResourceCount;
		}
		return n;
	}

	public static string GetAmmoResourceId( AmmoType type )
	{
		return type switch
		{
			AmmoType.Legere => "ammo_light",
			AmmoType.Moyen => "ammo_medium",
			AmmoType.Pompe => "ammo_shotgun",
			AmmoType.Lourd => "ammo_heavy",
			AmmoType.Fleche => "ammo_arrow",
			_ => ""
		};
	}

	private bool IsLocalPlayer()
	{
		if ( Connection.Local is not null )
			return GameObject.Network?.Owner == Connection.Local;
		return !IsProxy;
	}

	protected override void OnStart()
	{
		var n = Math.Clamp( InventorySlotCount, 0, MaxDeclaredInventorySlots );
		InventorySlots = new List<InventoryItem>( n );
		for ( var i = 0; i < n; i++ )
			InventorySlots.Add( null );
		EquippedWeapons = new InventoryItem[EquippedWeaponCount];

		if ( !IsLocalPlayer() )
			return;

		// Starting loadout: the 4 weapons in the bag, the first two moved to the weapon slots.
		foreach ( var id in StartingWeaponIds )
			TryAddItem( InventoryItem.FromWeapon( WeaponCatalog.GetById( id ) ) );
		EquipWeapon( 0, 0 );
		EquipWeapon( 1, 1 );
	}

	protected override void OnUpdate()
	{
		SyncInventorySlotListToDeclaredCount();
	}

	/// <summary>Ajuste <see cref="InventorySlots"/> à <see cref="InventorySlotCount"/> (borné à <see cref="MaxDeclaredInventorySlots"/>). Rétrécir : les objets au-delà de la nouvelle taille tombent au sol.</summary>
	private void SyncInventorySlotListToDeclaredCount()
	{
		if ( InventorySlots is null )
			return;
		var target = Math.Clamp( InventorySlotCount, 0, MaxDeclaredInventorySlots );
		if ( InventorySlots.Count == target )
			return;
		if ( InventorySlots.Count > target )
		{
			var pc = Components.Get<PlayerController>( FindMode.InSelf | FindMode.InParent );
			if ( IsThisInventoryControlledLocally() )
			{
				for ( var i = target; i < InventorySlots.Count; i++ )
				{
					var item = InventorySlots[i];
					if ( item is not null && pc is not null && pc.IsValid )
						ItemDropRpc.RequestSpawnPickupNearPlayer( pc, item );
				}
			}
			InventorySlots.RemoveRange( target, InventorySlots.Count - target );
			return;
		}
		while ( InventorySlots.Count < target )
			InventorySlots.Add( null );
	}

	/// <summary>Les emplacements du sac du joueur qui appelle la RPC en cours (coffre, établi).</summary>
	public static IList<InventoryItem> SlotsOfCaller( Scene scene ) =>
		ScenePlayerRegistry.FindByOwner( scene, Rpc.Caller )?.Components.Get<PlayerInventory>()?.InventorySlots;

	/// <summary>
	/// Déplace un emplacement d'une liste vers une autre (coffre, établi, sac) : même ressource ou munition = empilement
	/// (plafond <see cref="ResourceStackLimits"/>), sinon échange. Faux quand rien n'a bougé.
	/// </summary>
	public static bool MoveBetweenSlots( IList<InventoryItem> from, int fromIndex, IList<InventoryItem> to, int toIndex )
	{
		if ( from is null || to is null || fromIndex < 0 || fromIndex >= from.Count || toIndex < 0 || toIndex >= to.Count )
			return false;
		var a = from[fromIndex];
		var b = to[toIndex];
		if ( a is null || ReferenceEquals( a, b ) )
			return false;

		if ( a.IsResource && b?.IsResource == true && string.Equals( a.ResourceId, b.ResourceId, StringComparison.Ordinal ) )
		{
			var moved = Math.Min( a.ResourceCount, ResourceStackLimits.GetMaxStack( b.ResourceId ) - b.ResourceCount );
			b.ResourceCount += moved;
			a.ResourceCount -= moved;
			if ( a.ResourceCount <= 0 )
				from[fromIndex] = null;
		}
		else if ( a.IsAmmo && b?.IsAmmo == true && a.AmmoType == b.AmmoType )
		{
			b.AmmoCount += a.AmmoCount;
			from[fromIndex] = null;
		}
		else
		{
			from[fromIndex] = b;
			to[toIndex] = a;
		}
		return true;
	}

	/// <summary>Move or swap between two inventory slots. Ammo of same type stacks.</summary>
	public void MoveItem( int fromSlot, int toSlot )
	{
		if ( fromSlot == toSlot )
			return;
		if ( fromSlot < 0 || fromSlot >= InventorySlots.Count || toSlot < 0 || toSlot >= InventorySlots.Count )
			return;

		var a = InventorySlots[fromSlot];
		var b = InventorySlots[toSlot];

		if ( a?.IsAmmo == true && b?.IsAmmo == true && a.AmmoType == b.AmmoType )
		{
			b.AmmoCount += a.AmmoCount;
			InventorySlots[fromSlot] = null;
			return;
		}

		if ( a?.IsResource == true && b?.IsResource == true && string.Equals( a.ResourceId, b.ResourceId, StringComparison.Ordinal ) )
		{
			var max = ResourceStackLimits.GetMaxStack( b.ResourceId );
			if ( max == int.MaxValue )
			{
				b.ResourceCount += a.ResourceCount;
				InventorySlots[fromSlot] = null;
				return;
			}
			var sum = b.ResourceCount + a.ResourceCount;
			if ( sum <= max )
			{
				b.ResourceCount = sum;
				InventorySlots[fromSlot] = null;
				return;
			}
			b.ResourceCount = max;
			a.ResourceCount = sum - max;
			return;
		}

		InventorySlots[fromSlot] = b;
		InventorySlots[toSlot] = a;
	}

	private bool IsThisInventoryControlledLocally()
	{
		if ( IsProxy )
			return false;
		if ( Connection.Local is null )
			return true;
		return GameObject.Network?.Owner == Connection.Local;
	}

	/// <summary>Ajoute au premier stack compatible ou premier slot libre (propriétaire de ce joueur uniquement).</summary>
	public bool TryAddItem( InventoryItem item )
	{
		if ( item is null || !IsThisInventoryControlledLocally() )
			return false;
		if ( item.IsWeapon )
		{
			for ( var i = 0; i < InventorySlots.Count; i++ )
			{
				if ( InventorySlots[i] is null )
				{
					InventorySlots[i] = item.Clone();
					return true;
				}
			}
			return false;
		}
		if ( item.IsAmmo )
		{
			for ( var i = 0; i < InventorySlots.Count; i++ )
			{
				var slot = InventorySlots[i];
				if ( slot?.IsAmmo == true && slot.AmmoType == item.AmmoType )
				{
					slot.AmmoCount += item.AmmoCount;
					return true;
				}
			}
			for ( var i = 0; i < InventorySlots.Count; i++ )
			{
				if ( InventorySlots[i] is null )
				{
					InventorySlots[i] = item.Clone();
					return true;
				}
			}
			return false;
		}
		if ( item.IsResource )
		{
			var remaining = item.ResourceCount;
			var id = item.ResourceId;
			var max = ResourceStackLimits.GetMaxStack( id );

			for ( var i = 0; i < InventorySlots.Count && remaining > 0; i++ )
			{
				var slot = InventorySlots[i];
				if ( slot?.IsResource != true || !string.Equals( slot.ResourceId, id, StringComparison.Ordinal ) )
					continue;
				if ( max == int.MaxValue )
				{
					slot.ResourceCount += remaining;
					return true;
				}
				var space = max - slot.ResourceCount;
				if ( space <= 0 )
					continue;
				var take = Math.Min( space, remaining );
				slot.ResourceCount += take;
				remaining -= take;
			}

			while ( remaining > 0 )
			{
				var emptyIdx = -1;
				for ( var i = 0; i < InventorySlots.Count; i++ )
				{
					if ( InventorySlots[i] is null )
					{
						emptyIdx = i;
						break;
					}
				}
				if ( emptyIdx < 0 )
				{
					item.ResourceCount = remaining;
					return false;
				}
				var chunk = max == int.MaxValue ? remaining : Math.Min( remaining, max );
				InventorySlots[emptyIdx] = InventoryItem.FromResource( id, chunk );
				remaining -= chunk;
			}
			return true;
		}
		return false;
	}

	/// <summary>Retire 1 unité d'une ressource dans un slot inventaire (owner local).</summary>
	public bool TryConsumeOneResourceFromSlot( int slotIndex, string resourceId )
	{
		if ( !IsThisInventoryControlledLocally() || string.IsNullOrEmpty( resourceId ) )
			return false;
		if ( slotIndex < 0 || slotIndex >= InventorySlots.Count )
			return false;
		var slot = InventorySlots[slotIndex];
		if ( slot?.IsResource != true || !string.Equals( slot.ResourceId, resourceId, StringComparison.Ordinal ) )
			return false;
		slot.ResourceCount--;
		if ( slot.ResourceCount <= 0 )
			InventorySlots[slotIndex] = null;
		return true;
	}

	/// <summary>Retire l’item du slot pour le poser au sol (référence retournée, slot vidé).</summary>
	public bool RemoveSlotForDrop( int slotIndex, bool weaponSlot, out InventoryItem removed )
	{
		removed = null;
		if ( !IsThisInventoryControlledLocally() )
			return false;
		if ( weaponSlot )
		{
			if ( slotIndex < 0 || slotIndex >= EquippedWeaponCount )
				return false;
			removed = EquippedWeapons[slotIndex];
			if ( removed is null )
				return false;
			EquippedWeapons[slotIndex] = null;
			return true;
		}
		if ( slotIndex < 0 || slotIndex >= InventorySlots.Count )
			return false;
		removed = InventorySlots[slotIndex];
		if ( removed is null )
			return false;
		InventorySlots[slotIndex] = null;
		return true;
	}

	/// <summary>Equip from inventory slot into weapon slot 0 or 1. Must be a weapon.</summary>
	public void EquipWeapon( int inventorySlot, int weaponSlot )
	{
		if ( inventorySlot < 0 || inventorySlot >= InventorySlots.Count )
			return;
		if ( weaponSlot < 0 || weaponSlot >= EquippedWeaponCount )
			return;
		var item = InventorySlots[inventorySlot];
		if ( item is null || !item.IsWeapon )
			return;

		var oldWeapon = EquippedWeapons[weaponSlot];
		EquippedWeapons[weaponSlot] = item;
		InventorySlots[inventorySlot] = oldWeapon;
	}

	/// <summary>Unequip weapon slot into first free inventory slot. Returns true if moved.</summary>
	public bool UnequipWeapon( int weaponSlot )
	{
		if ( weaponSlot < 0 || weaponSlot >= EquippedWeaponCount )
			return false;
		var w = EquippedWeapons[weaponSlot];
		if ( w is null )
			return false;
		for ( var i = 0; i < InventorySlots.Count; i++ )
		{
			if ( InventorySlots[i] is null )
			{
				InventorySlots[i] = w;
				EquippedWeapons[weaponSlot] = null;
				return true;
			}
		}
		return false;
	}

	/// <summary>Move from inventory to weapon slot or vice versa (swap allowed).</summary>
	public void MoveToWeaponSlot( int inventorySlot, int weaponSlot )
	{
		if ( weaponSlot < 0 || weaponSlot >= EquippedWeaponCount )
			return;
		if ( inventorySlot < 0 || inventorySlot >= InventorySlots.Count )
			return;
		var fromInv = InventorySlots[inventorySlot];
		var fromWeap = EquippedWeapons[weaponSlot];
		if ( fromInv != null && !fromInv.IsWeapon )
			return;
		InventorySlots[inventorySlot] = fromWeap;
		EquippedWeapons[weaponSlot] = fromInv;
	}

	/// <summary>Move from weapon slot to inventory slot. Target must be empty or weapon (not ammo).</summary>
	public void MoveToInventorySlot( int weaponSlot, int inventorySlot )
	{
		if ( weaponSlot < 0 || weaponSlot >= EquippedWeaponCount )
			return;
		if ( inventorySlot < 0 || inventorySlot >= InventorySlots.Count )
			return;
		var w = EquippedWeapons[weaponSlot];
		var toInv = InventorySlots[inventorySlot];
		if ( w is null || !w.IsWeapon )
			return;
		if ( toInv != null && !toInv.IsWeapon )
			return;
		EquippedWeapons[weaponSlot] = toInv;
		InventorySlots[inventorySlot] = w;
	}

	/// <summary>Retire jusqu’à <paramref name="count"/> munitions du type donné ; retourne <c>true</c> si tout a été retiré.</summary>
	public bool TryConsumeAmmo( AmmoType type, int count )
	{
		if ( count <= 0 || !IsThisInventoryControlledLocally() )
			return false;

		return ConsumeAmmo( type, count ) == count;
	}

	/// <summary>Refill magazine from ammo items. Returns true if magazine was refilled (at least 1 round).</summary>
	public bool ReloadWeapon( int weaponSlot )
	{
		if ( weaponSlot < 0 || weaponSlot >= EquippedWeaponCount )
			return false;
		var item = EquippedWeapons[weaponSlot];
		if ( item is null || item.Weapon is null )
			return false;
		if ( string.Equals( item.Weapon.Id, "Bow", StringComparison.Ordinal ) )
			return false;
		if ( item.Weapon.FireType == WeaponFireType.Melee )
			return false;
		var need = item.Weapon.MagazineCapacity - item.MagazineAmmo;
		if ( need <= 0 )
			return false;

		var ammoType = item.Weapon.AmmoType;
		var consumed = ConsumeAmmo( ammoType, need );
		if ( consumed <= 0 )
			return false;
		item.MagazineAmmo += consumed;
		return true;
	}

	/// <summary>Consume up to 'count' ammo of given type from inventory. Returns amount actually consumed.</summary>
	private int ConsumeAmmo( AmmoType type, int count )
	{
		var remaining = count;
		var resId = GetAmmoResourceId( type );
		for ( var i = 0; i < InventorySlots.Count && remaining > 0; i++ )
		{
			var item = InventorySlots[i];
			if ( item?.IsResource != true )
				continue;
			if ( !string.Equals( GameItemCatalog.NormalizeResourceId( item.ResourceId ), resId, StringComparison.Ordinal ) )
				continue;
			var take = Math.Min( remaining, item.ResourceCount );
			item.ResourceCount -= take;
			remaining -= take;
			if ( item.ResourceCount <= 0 )
				InventorySlots[i] = null;
		}
		for ( var i = 0; i < InventorySlots.Count && remaining > 0; i++ )
		{
			var item = InventorySlots[i];
			if ( item?.IsAmmo != true || item.AmmoType != type )
				continue;
			var take = Math.Min( remaining, item.AmmoCount );
			item.AmmoCount -= take;
			remaining -= take;
			if ( item.AmmoCount <= 0 )
				InventorySlots[i] = null;
		}
		return count - remaining;
	}
}
