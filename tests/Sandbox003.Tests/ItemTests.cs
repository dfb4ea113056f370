/*
 * Follows items as they move between the bag, the ground, chests and the world: dragging stacks
 * out of the bag, merging and swapping bag slots, drops from bushes, trees and creatures, chest
 * loot tables and chest transfers, and a construction site that draws in nearby pickups.
 * PickupsNear reads back what lies on the ground by building an item from each WorldPickup within
 * a flat radius, and Key flattens an item into a string so groups of items can be compared as
 * sets. UI steps send screen coordinates with "mouse" and fire events on the first panel named
 * inventory-slot.
 */
using Sandbox003.Example.Scenes;
using Sandbox.UI;

using static Sandbox003.Tests.World;

namespace Sandbox003.Tests;

public class ItemTests
{
	/// <summary>The items of the ground pickups within <paramref name="radius"/> of <paramref name="position"/>.</summary>
	private static List<InventoryItem> PickupsNear( Vector3 position, float radius = 150f ) =>
		Game.ActiveScene.GetAllComponents<WorldPickup>().Where( p => (p.WorldPosition - position).WithZ( 0f ).Length < radius ).Select( p => p.BuildItem() ).ToList();

	/// <summary>
	/// Joins weapon id, ammo type and count, resource id and count; absent parts add nothing, so a
	/// resource stack reads as its id followed by its count.
	/// </summary>
	private static string Key( InventoryItem item ) => $"{item.Weapon?.Id}{item.AmmoType}{item.AmmoCount}{item.ResourceId}{item.ResourceCount}";

	[Fact]
	public void DraggingAHalfOrAWholeStackOutOfTheBagDropsItInFrontOfThePlayerAndEPicksItUpAgain()
	{
		var (host, player) = Stand( WorldScene.GrovePosition + new Vector3( -300f, 0f, 0f ), 180f );
		var inventory = player.Components.Get<PlayerInventory>();
		// The 7 sticks land in slot 0, the slot the drags below start from.
		inventory.TryAddItem( InventoryItem.FromResource( "stick", 7 ) );
		host.Execute( "press Inventory" );
		// Presses the given button on slot 0, drags to (200, 200) outside the bag and releases
		// there after a tick, which drops the held part on the ground.
		void DragOut( string button )
		{
			// Slots are 96 by 108 pixels from (0, 540), so slot 0's centre is (48, 594).
			host.Execute( "mouse 48 594" );
			ConsoleHost.FindPanel( "inventory-slot" ).Fire( "onmousedown", new MousePanelEvent { Button = button } );
			host.Execute( "mouse 200 200" );
			host.Tick( 1 );
			ConsoleHost.FindPanel( "inventory-slot" ).Fire( "onmouseup" );
		}

		// A half held when the bag closes goes back to it.
		host.Execute( "mouse 48 594" );
		// A right press picks up half the stack; closing the bag before releasing returns it,
		// leaving all 7.
		ConsoleHost.FindPanel( "inventory-slot" ).Fire( "onmousedown", new MousePanelEvent { Button = "mouseright" } );
		host.Tick( 1 );
		host.Execute( "escape" );
		Assert.Equal( 7, inventory.InventorySlots[0].ResourceCount );
		host.Execute( "press Inventory" );

		DragOut( "mouseright" );
		// The right drag drops 4 of the 7 and leaves 3, so the dropped half takes the larger share
		// of an odd count.
		Assert.Equal( 3, inventory.InventorySlots[0].ResourceCount );
		DragOut( "mouseleft" );
		// The left drag drops the whole remaining 3 and empties the slot.
		Assert.Null( inventory.InventorySlots[0] );

		// Both drops are expected 55 units in front of the player, within 10 units.
		var front = player.WorldPosition + player.WorldRotation.Forward * 55f;
		Assert.Equal( [4, 3], PickupsNear( front, 10f ).Select( item => item.ResourceCount ).Order().Reverse() );
		host.Execute( "escape" );
		// The tick after closing the bag lets it settle before Use; each press picks up one
		// pickup, and the tick between them lets focus move to the second, giving back all 7.
		host.Tick( 30 );
		host.Execute( "press Use" );
		host.Tick( 1 );
		host.Execute( "press Use" );
		Assert.Empty( PickupsNear( front, 10f ) );
		Assert.Equal( 7, inventory.InventorySlots[0].ResourceCount );
	}

	[Fact]
	public void MovingABagStackFillsAnEmptySlotStacksUpToTheLimitAndOtherwiseSwapsAndAWeaponIsNotUnequippedOntoAResource()
	{
		var (host, player) = Stand( WorldScene.GrovePosition, 0f );
		var inventory = player.Components.Get<PlayerInventory>();
		var slots = inventory.InventorySlots;
		slots[5] = InventoryItem.FromResource( "berry", 15 );
		slots[6] = InventoryItem.FromResource( "berry", 10 );
		slots[7] = InventoryItem.FromResource( "pierre", 2 );

		// The bag's slots are 96 x 108 pixels, five to a row from (0, 540): slot 5's centre is (48, 702).
		host.Execute( "press Inventory" );
		// Dragging slot 6's stack of 10 onto slot 5's 15 gives 25, capped at 20, so 5 stay behind
		// in slot 6.
		host.Drag( "Baie x10", 48, 702 );
		Assert.Equal( (20, 5), (slots[5].ResourceCount, slots[6].ResourceCount) );
		// A move onto the empty slot 8 carries the whole stack and leaves slot 6 null.
		inventory.MoveItem( 6, 8 );
		Assert.Equal( (null, 5), (slots[6], slots[8].ResourceCount) );
		// Different resources swap places instead of merging.
		inventory.MoveItem( 7, 8 );
		Assert.Equal( ("berry", "pierre"), (slots[7].ResourceId, slots[8].ResourceId) );

		// The pistol's slot, the first of the weapon column at (480, 540), dragged onto slot 7.
		var pistol = inventory.EquippedWeapons[0];
		host.Execute( "mouse 720 675" );
		host.Execute( "down" );
		// Slot 7 is column 2 of row 1: 2 × 96 + 48 = 240 and 540 + 108 + 54 = 702.
		host.Execute( "mouse 240 702" );
		host.Execute( "up" );
		// The pistol stays equipped and slot 7 keeps its berries, so dropping a weapon onto a
		// resource does nothing.
		Assert.Equal( (pistol, "berry"), (inventory.EquippedWeapons[0], slots[7].ResourceId) );
		host.Execute( "escape" );
	}

	[Fact]
	public void ABerryBushGivesOneToThreeBerriesOnceAndAKilledBushItsFibres()
	{
		// 80 units -y of the grove, facing +y toward the bush.
		var (host, player) = Stand( WorldScene.GrovePosition + new Vector3( 0f, -80f, 0f ), 90f );
		var bush = Named<BerryBush>( "BerryBush" );

		host.Execute( "press Use" );
		// A second, direct Interact after the Use press must add nothing: the pickups still total
		// one to three single berries.
		bush.Interact( player.GameObject );
		var berries = PickupsNear( bush.WorldPosition );
		Assert.All( berries, item => Assert.Equal( ("berry", 1), (item.ResourceId, item.ResourceCount) ) );
		Assert.InRange( berries.Count, 1, 3 );
		// The child named berrys is disabled once the bush has been picked.
		Assert.False( bush.GameObject.Children.Single( go => go.Name == "berrys" ).Enabled );

		bush.Components.Get<HealthComponent>().ApplyDamage( 100f, null );
		// The tick lets the killed bush be destroyed and spawn its fibre pickup.
		host.Tick( 1 );
		Assert.False( bush.IsValid );
		var fibre = PickupsNear( bush.WorldPosition ).Single( item => item.ResourceId == "fiber" );
		Assert.InRange( fibre.ResourceCount, 4, 5 );
	}

	[Fact]
	public void ATreeAtZeroHealthFallsAndAfterItsDelayLeavesItsLogs()
	{
		var (host, _) = Stand( WorldScene.GrovePosition, 0f );
		var oak = Named<TreeFallLoot>( "Oak" );
		var position = oak.WorldPosition;

		oak.Health.ApplyDamage( 1000f, null );
		// One second after lethal damage the tree still exists but is tilted away from identity,
		// so it is falling.
		host.Tick( 60 );
		Assert.True( oak.IsValid );
		Assert.NotEqual( Rotation.Identity, oak.WorldRotation );

		host.Tick( 90 );
		Assert.False( oak.IsValid );
		// Ids and counts are joined, so each entry is one log pickup of count 1, three in all.
		Assert.Equal( ["log1", "log1", "log1"], PickupsNear( position ).Select( item => item.ResourceId + item.ResourceCount ) );
	}

	[Fact]
	public void AWorldChestIsFilledFromItsLootTableButNotWhenPlayerPlacedAndAKilledCreatureDropsItsLoot()
	{
		var (host, _) = Stand( WorldScene.GrovePosition, 0f );
		var chest = Named<WagonChestBuildable>( "LootChest" );
		// The loot chest's first four slots, read through the same accessor the UI uses.
		var slots = Enumerable.Range( 0, 4 ).Select( chest.GetSlotForUi ).ToList();
		Assert.Equal( ("stick", 10), (slots[0].ResourceId, slots[0].ResourceCount) );
		Assert.InRange( slots[1].ResourceCount, 2, 5 );
		Assert.Equal( AmmoType.Fleche, slots[2].AmmoType );
		Assert.InRange( slots[2].AmmoCount, 5, 10 );
		Assert.Equal( "Bow", slots[3].Weapon.Id );

		var placed = chest.GameObject.Clone( new CloneConfig() );
		// The loot table is turned off before the clone is enabled; a tick later its first slot is
		// still empty.
		ChestLootTable.DisableForPlayerPlacedChest( placed );
		placed.Enabled = true;
		host.Tick( 1 );
		Assert.Null( placed.Components.Get<WagonChestBuildable>().GetSlotForUi( 0 ) );

		var rabbit = Named<HealthComponent>( "Rabbit" );
		rabbit.ApplyDamage( 100f, null );
		host.Tick( 1 );
		Assert.False( rabbit.IsValid );
		// The killed rabbit leaves exactly one pickup nearby: one or two pieces of meat.
		var meat = PickupsNear( rabbit.WorldPosition ).Single();
		Assert.Equal( "rabbit_meat", meat.ResourceId );
		Assert.InRange( meat.ResourceCount, 1, 2 );
	}

	[Fact]
	public void AChestOpenedWithEKeepsWhatIsPutInFromTheBagGivesItBackAndSpillsItAllWhenDestroyed()
	{
		// 220 units -y of the grove and facing -y, so the loot chest is ahead.
		var (host, player) = Stand( WorldScene.GrovePosition + new Vector3( 0f, -220f, 0f ), -90f );
		var chest = Named<WagonChestBuildable>( "LootChest" );
		var bag = player.Components.Get<PlayerInventory>().InventorySlots;
		host.Execute( "press Use" );
		// Use opens the chest and the HUD makes it the active chest.
		Assert.Same( chest, HUDHelper.ActiveChestForUi );
		// The chest's arrows dragged into the bag's first slot (the chest's dock takes the screen's left third).
		host.Tick( 1 );
		host.Drag( "Flèches x", 672, 594 );
		// The arrows leave chest slot 2 and fill bag slot 0.
		Assert.Equal( (null, AmmoType.Fleche), (chest.GetSlotForUi( 2 ), bag[0].AmmoType) );

		bag[0] = InventoryItem.FromResource( "stick", 5 );
		// The chest's slot 0 already holds 10 sticks, a full stack, so none of the 5 move and the
		// bag keeps them.
		chest.RpcHostPlayerInvToChest( 0, 0 );
		Assert.Equal( (10, 5), (chest.GetSlotForUi( 0 ).ResourceCount, bag[0].ResourceCount) );
		// Chest slot 10 is empty, so all 5 sticks move into it.
		chest.RpcHostPlayerInvToChest( 0, 10 );
		// Exchanges the Bow in chest slot 3 with the weapon in bag slot 2.
		chest.RpcHostSwapChestAndPlayerInv( 3, 2 );
		Assert.Equal( ("stick", 5, "Bow", "AR"), (chest.GetSlotForUi( 10 ).ResourceId, chest.GetSlotForUi( 10 ).ResourceCount, bag[2].Weapon.Id, chest.GetSlotForUi( 3 ).Weapon.Id) );
		chest.RpcHostChestInternalMove( 10, 12 );
		// Moves the sticks to chest slot 12, then back into the empty bag slot 0.
		chest.RpcHostChestToPlayerInv( 12, 0 );
		Assert.Equal( (null, 5), (chest.GetSlotForUi( 12 ), bag[0].ResourceCount) );

		host.Execute( "escape" );
		// Snapshots the non-empty chest slots as keys before destruction: the 10 sticks, slot 1's
		// stack and the swapped weapon, three in all.
		var contents = Enumerable.Range( 0, WagonChestBuildable.SlotCount ).Select( chest.GetSlotForUi ).Where( item => item is not null ).Select( Key ).ToList();
		WagonBuildDestructionDrops.HostSpawnEverythingBeforeDestroy( Game.ActiveScene, chest.GameObject );
		Assert.Null( chest.GetSlotForUi( 0 ) );
		Assert.Equal( 3, contents.Count );
		// Every snapshotted item must reappear among the pickups near the chest once it has been
		// emptied.
		Assert.Subset( PickupsNear( chest.WorldPosition ).Select( Key ).ToHashSet(), contents.ToHashSet() );
	}

	[Fact]
	public void AConstructionSitePullsInTheGroundPickupsItsRecipeStillNeedsOneAtATime()
	{
		var (host, _) = Stand( WorldScene.GrovePosition, 0f );
		var site = GameScenes.Object( "Site", position: WorldScene.GrovePosition + new Vector3( 300f, 300f, 0f ) ).Components.Create<WagonConstructionSite>();
		site.Kind = BuildableType.WoodenChest;
		// A stack of 3 sticks 100 units from the site.
		var sticks = WorldPickupSpawner.SpawnAt( Game.ActiveScene, site.WorldPosition + new Vector3( 100f, 0f, 0f ), Rotation.Identity, InventoryItem.FromResource( "stick", 3 ) );

		host.Tick( 2 );
		// Two ticks pull in a single stick; 60 more pull in one more, so the site takes one at a
		// time with a wait between.
		Assert.Equal( (1, 2), (site.ContributedStick, sticks.Components.Get<WorldPickup>().ResourceCount) );
		host.Tick( 60 );
		Assert.Equal( (2, 1), (site.ContributedStick, sticks.Components.Get<WorldPickup>().ResourceCount) );
	}
}
