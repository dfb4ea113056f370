/*
 * Exercises the player's weapons at the range. It covers the pistol's single shot, held fire,
 * reload from reserve ammo and slot switching, and throwing a carried log instead of firing. It
 * also checks the axe's melee reach felling the oak into logs, and the bow's draw, falling arrow,
 * target damage and the arrow stuck as a pickup. AtRange loads the world and places the player,
 * Equip puts a catalog weapon in a weapon slot, and Aim moves the mouse onto a world point.
 */
using Sandbox003.Example.Scenes;

using static Sandbox003.Tests.World;

namespace Sandbox003.Tests;

public class WeaponTests
{
	/// <summary>Loads the world and stands the player at the range, facing +x, the camera settled behind it.</summary>
	private static (ConsoleHost Host, PlayerInventory Inventory, PlayerWeaponController Weapons) AtRange( Vector3 offset )
	{
		var host = World.Load( GameScenes.World );
		var player = GameManager.LocalPlayer;
		player.WorldPosition = WorldScene.RangePosition + offset;
		player.WorldRotation = Rotation.Identity;
		// The 60 ticks let the camera settle behind the moved player before any aiming.
		host.Tick( 60 );
		return (host, player.Components.Get<PlayerInventory>(), player.Components.Get<PlayerWeaponController>());
	}

	/// <summary>Puts the mouse where the main camera sees <paramref name="world"/>.</summary>
	private static void Aim( ConsoleHost host, Vector3 world )
	{
		// The scaled coordinates are sent without rounding, and the first camera found is used.
		var p = Game.ActiveScene.GetAllComponents<CameraComponent>().First().PointToScreenNormal( world );
		host.Execute( FormattableString.Invariant( $"mouse {p.x * Screen.Width} {p.y * Screen.Height}" ) );
	}

	/// <summary>Gives the player <paramref name="weaponId"/> in weapon slot <paramref name="slot"/>.</summary>
	private static void Equip( PlayerInventory inventory, string weaponId, int slot )
	{
		inventory.TryAddItem( InventoryItem.FromWeapon( WeaponCatalog.GetById( weaponId ) ) );
		// The added weapon's inventory index is found by its Id and moved into the given weapon
		// slot.
		inventory.MoveToWeaponSlot( inventory.InventorySlots.FindIndex( item => item?.Weapon?.Id == weaponId ), slot );
	}

	[Fact]
	public void Attack1FiresThePistolAtTheTargetEmptyItReloadsFromTheReserveSlotsSwitchWeaponsAndAThrowDoesNotFire()
	{
		var (host, inventory, weapons) = AtRange( new Vector3( 400f, -100f, 0f ) );
		var target = Named( "Target_0" ).Components.Get<HealthComponent>();
		var pistol = inventory.EquippedWeapons[0];
		Aim( host, target.WorldPosition + Vector3.Up * 50f );

		host.Execute( "press Attack1" );
		// One press fires once: the target loses DamagePerPellet from 100, and the magazine drops
		// from 12 to 11.
		Assert.Equal( 100f - pistol.Weapon.DamagePerPellet, target.CurrentHealth );
		Assert.Equal( 11, pistol.MagazineAmmo );

		// Held, it fires at its cadence until the magazine is empty; Reload takes the reserve only when there is one.
		host.Execute( "hold Attack1" );
		// 240 ticks (four seconds) of held fire are expected to empty the magazine and destroy the
		// target.
		host.Tick( 240 );
		host.Execute( "release Attack1" );
		Assert.Equal( 0, pistol.MagazineAmmo );
		Assert.False( target.IsValid );
		host.Execute( "press Reload" );
		// With no reserve yet, Reload leaves the magazine at 0.
		Assert.Equal( 0, pistol.MagazineAmmo );
		var reserve = Named( "Pickup_ammo_light" );
		GameManager.LocalPlayer.WorldPosition = reserve.WorldPosition + new Vector3( -50f, 0f, 0f );
		host.Tick( 1 );
		host.Execute( "press Use" );
		Assert.False( reserve.IsValid );
		host.Execute( "press Reload" );
		// The pickup held 24 light rounds: 12 fill the magazine and 12 stay in reserve.
		Assert.Equal( (12, 12), (pistol.MagazineAmmo, inventory.GetAmmoCount( AmmoType.Legere )) );

		var holder = weapons.WeaponHolder;
		host.Execute( "press Slot2" );
		// Slot2 selects the shotgun, and the holder keeps a single child named Weapon_ plus the
		// weapon's Id.
		Assert.Equal( ("Shotgun", "Weapon_Shotgun"), (weapons.CurrentWeapon.Id, holder.Children.Single().Name) );
		host.Execute( "press Slot1" );
		Assert.Equal( ("Pistol", "Weapon_Pistol"), (weapons.CurrentWeapon.Id, holder.Children.Single().Name) );

		// Attack1 throws a carried log and does not fire too.
		GameManager.LocalPlayer.WorldPosition = Named( "Log" ).WorldPosition + new Vector3( -100f, 0f, 0f );
		host.Tick( 1 );
		host.Execute( "press Use" );
		host.Execute( "press Attack1" );
		Assert.Null( GameManager.LocalPlayer.CarriedProp );
		// The magazine is still full, so the throw fired no shot.
		Assert.Equal( 12, pistol.MagazineAmmo );
	}

	[Fact]
	public void TheAxeHitsOnlyInMeleeRangeAndFellsTheOakIntoLogs()
	{
		var (host, inventory, _) = AtRange( Vector3.Zero );
		var oak = Named( "Oak" );
		var health = oak.Components.Get<HealthComponent>();
		GameManager.LocalPlayer.WorldPosition = oak.WorldPosition + new Vector3( -200f, 0f, 0f );
		// The axe goes into weapon slot 1, which Slot2 selects below.
		Equip( inventory, "Axe", 1 );
		host.Tick( 60 );
		host.Execute( "press Slot2" );
		Aim( host, oak.WorldPosition + Vector3.Up * 50f );

		host.Execute( "press Attack1" );
		// From 200 away the swing does no damage.
		Assert.Equal( health.MaxHealth, health.CurrentHealth );

		GameManager.LocalPlayer.WorldPosition = oak.WorldPosition + new Vector3( -50f, 0f, 0f );
		host.Tick( 60 );
		Aim( host, oak.WorldPosition + Vector3.Up * 50f );
		host.Execute( "hold Attack1" );
		// From 50 away, 60 ticks of held attack fell the oak, and 180 more ticks remove it and
		// leave 3 log pickups.
		host.Tick( 60 );
		host.Execute( "release Attack1" );
		Assert.False( health.IsAlive );
		host.Tick( 180 );
		Assert.False( oak.IsValid );
		Assert.Equal( 3, Game.ActiveScene.GetAllComponents<WorldPickup>().Count( pickup => pickup.ResourceId == "log" ) );
	}

	[Fact]
	public void ADrawnBowShotFallsAsItFliesDamagesTheTargetOrSticksInTheWallAsAnArrowPickup()
	{
		var (host, inventory, weapons) = AtRange( new Vector3( 200f, 100f, 0f ) );
		// The bow takes slot 0, and the arrow spent below shows it fires with no slot key pressed.
		Equip( inventory, "Bow", 0 );
		inventory.TryAddItem( InventoryItem.FromResource( "ammo_arrow", 3 ) );
		host.Tick( 1 );
		var target = Named( "Target_1" ).Components.Get<HealthComponent>();
		Aim( host, target.WorldPosition + Vector3.Up * 50f );

		// Too short a draw looses nothing.
		host.Execute( "hold Attack1" );
		// A 10-tick draw spends no arrow.
		host.Tick( 10 );
		host.Execute( "release Attack1" );
		host.Tick( 1 );
		Assert.Equal( 3, inventory.GetAmmoCount( AmmoType.Fleche ) );

		host.Execute( "hold Attack1" );
		host.Tick( 180 );
		host.Execute( "release Attack1" );
		host.Tick( 1 );
		// After a 180-tick draw, one arrow leaves the inventory as ArrowProjectile.
		Assert.Equal( 2, inventory.GetAmmoCount( AmmoType.Fleche ) );
		var arrow = Named( "ArrowProjectile" );
		var heights = new List<float>();
		// Samples the arrow's height at 0, 3 and 6 ticks; the second change must be lower than the
		// first by more than 1, so the arrow falls faster as it flies.
		for ( var i = 0; i < 3; i++, host.Tick( 3 ) )
			heights.Add( arrow.WorldPosition.z );
		Assert.True( heights[2] - heights[1] < heights[1] - heights[0] - 1f, string.Join( ", ", heights ) );
		host.Tick( 30 );
		// Within 30 more ticks the arrow is gone, and the target has lost the bow's
		// DamagePerPellet.
		Assert.False( arrow.IsValid );
		Assert.Equal( 100f - WeaponCatalog.GetById( "Bow" ).DamagePerPellet, target.CurrentHealth, 0.01f );

		GameManager.LocalPlayer.WorldPosition = WorldScene.RangePosition + new Vector3( 200f, 200f, 0f );
		host.Tick( 60 );
		Aim( host, WorldScene.RangePosition + new Vector3( 790f, 200f, 100f ) );
		host.Execute( "hold Attack1" );
		host.Tick( 180 );
		host.Execute( "release Attack1" );
		host.Tick( 60 );
		// Shot at a point 790 ahead and 100 up, the arrow must end as a single-arrow pickup
		// between 700 and 790 along x, carrying HostTemporaryPickupCleanup.
		var stuck = Game.ActiveScene.GetAllComponents<WorldPickup>().Single( pickup => pickup.ResourceId == "ammo_arrow" && pickup.ResourceCount == 1 );
		Assert.InRange( stuck.WorldPosition.x, WorldScene.RangePosition.x + 700f, WorldScene.RangePosition.x + 790f );
		Assert.NotNull( stuck.Components.Get<HostTemporaryPickupCleanup>() );
	}
}
