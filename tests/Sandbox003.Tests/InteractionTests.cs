/*
 * Exercises what the Use key and its companions do in a loaded world: focusing and toggling a
 * door, telling a tap from a hold, stacking ground pickups into the bag, carrying and throwing a
 * log, eating and bandaging from the bag, and sitting on and entering a van. Each test takes a
 * host and player from Stand, turns the player toward a named scene object, sends input as console
 * commands through host.Execute, advances time with host.Tick and then asserts on component state.
 */
using Sandbox003.Example.Scenes;

using static Sandbox003.Tests.World;

namespace Sandbox003.Tests;

public class InteractionTests
{
	/// <summary>A lever that counts taps and completed holds of E.</summary>
	private sealed class HoldLever : InteractableBase, IHoldInteractable
	{
		/// <summary>
		/// Read by the hold test, which expects exactly one of each: the first press is a tap and
		/// the later 70-tick hold is one completed hold.
		/// </summary>
		public int Taps, Holds;
		public override string InteractLabel => "Vider";
		public override void Interact( GameObject interactor ) => Taps++;
		/// <summary>
		/// Always allows a hold, so only the hold duration decides whether OnHoldInteractComplete
		/// runs.
		/// </summary>
		public bool CanStartHoldInteract( GameObject interactor ) => true;
		/// <summary>
		/// One second of holding; the test holds for 70 ticks, longer than the 60 ticks it counts
		/// as a second.
		/// </summary>
		public float HoldClearSeconds => 1f;
		public void OnHoldInteractComplete( GameObject interactor ) => Holds++;
	}

	[Fact]
	public void TheFacedInteractableInRangeIsFocusedEUsesItAndHoldingECompletesAHold()
	{
		// Facing yaw 0 at this spot nothing is in front, so focus starts empty until the player
		// turns.
		var (host, player) = Stand( WorldScene.YardPosition + new Vector3( -480f, 0f, 0f ), 0f );
		var interaction = player.Components.Get<InteractionSystem>();
		var door = Named( "ShedDoor" ).Components.Get<InteractableDoor>();
		Assert.Null( interaction.CurrentInteractable );

		// Turning to yaw 180 faces the shed door, and a single press both focuses it and opens it.
		player.WorldRotation = Rotation.FromYaw( 180f );
		host.Execute( "press Use" );
		Assert.Same( door, interaction.CurrentInteractable );
		Assert.True( door.IsOpen );
		// 120 ticks let the swing finish, so the yaw is expected to settle on OpenAngle within
		// half a degree.
		host.Tick( 120 );
		Assert.Equal( door.OpenAngle, door.LocalRotation.Angles().yaw, 0.5f );
		// A second press toggles the door shut, and after another 120 ticks the yaw is back at 0.
		host.Execute( "press Use" );
		host.Tick( 120 );
		Assert.False( door.IsOpen );
		Assert.Equal( 0f, door.LocalRotation.Angles().yaw, 0.5f );

		// Placed 60 units along -x, which is the player's forward at yaw 180, so the lever becomes
		// the focused interactable.
		var lever = GameScenes.Object( "Lever", position: player.WorldPosition + new Vector3( -60f, 0f, 0f ) ).Components.Create<HoldLever>();
		host.Execute( "press Use" );
		// The tick between the tap and the hold keeps them apart, so the press counts as a tap and
		// not as the start of the hold.
		host.Tick( 1 );
		host.Execute( "hold Use" );
		host.Tick( 70 );
		host.Execute( "release Use" );
		host.Tick( 1 );
		Assert.Same( lever, interaction.CurrentInteractable );
		// Taps stays at 1 after the hold, so a completed hold does not also trigger Interact.
		Assert.Equal( (1, 1), (lever.Taps, lever.Holds) );
	}

	[Fact]
	public void EOnAGroundPickupStacksItInTheBagByTheStackLimitAndRemovesIt()
	{
		// The bag already holds 9 sticks, so the pickup's sticks must overflow the stack limit.
		var (host, player) = Stand( WorldScene.StationPosition + new Vector3( 200f, -200f, 0f ), -90f );
		var inventory = player.Components.Get<PlayerInventory>();
		inventory.TryAddItem( InventoryItem.FromResource( "stick", 9 ) );
		var pickup = Named( "Pickup_stick" );

		host.Execute( "press Use" );

		Assert.False( pickup.IsValid );
		// 9 held plus the pickup gives 12: the first stack fills to 10 and the remaining 2 open a
		// new slot, which fixes the pickup at 3 sticks.
		Assert.Equal( [10, 2], inventory.InventorySlots.Where( item => item?.ResourceId == "stick" ).Select( item => item.ResourceCount ) );

		// A client's pickup reaches its owner through the host's grant.
		player.RpcOwnerGrantInventoryPickup( (byte)ItemGroundKind.Resource, "", 0, 0, 0, "stick", 8 );
		// The granted 8 top up the stack of 2 to 10 instead of opening a third slot.
		Assert.Equal( [10, 10], inventory.InventorySlots.Where( item => item?.ResourceId == "stick" ).Select( item => item.ResourceCount ) );
	}

	[Fact]
	public void ECarriesALogThatFollowsThePlayerAndAttack1ThrowsIt()
	{
		var (host, player) = Stand( WorldScene.YardPosition + new Vector3( -400f, 0f, 0f ), 0f );
		var log = Named( "Log" ).Components.Get<CarryableProp>();

		// With the log in front, Use picks it up and sets it as the player's carried prop.
		host.Execute( "press Use" );
		Assert.Same( log, player.CarriedProp );
		Assert.True( log.IsBeingCarried );

		host.Execute( "hold Forward" );
		host.Tick( 60 );
		host.Execute( "release Forward" );
		host.Tick( 60 );
		// After walking and 60 ticks of standing, the log must sit CarryDistance ahead along the
		// player's forward and CarryHeight up, within one unit.
		var held = player.WorldPosition + player.WorldRotation.Forward * log.CarryDistance + Vector3.Up * log.CarryHeight;
		Assert.True( (log.WorldPosition - held).Length < 1f, $"{log.WorldPosition} is not {held}" );

		// Attack1 releases the prop at once, before any tick.
		host.Execute( "press Attack1" );
		Assert.Null( player.CarriedProp );
		host.Tick( 120 );
		var thrown = (log.WorldPosition - player.WorldPosition).WithZ( 0f );
		// After two seconds the log lies more than 50 units beyond its carry distance along the
		// forward axis and at least 20 units below its held height, so it was thrown forward and
		// fell.
		Assert.True( Vector3.Dot( thrown, player.WorldRotation.Forward ) > log.CarryDistance + 50f );
		Assert.True( log.WorldPosition.z < held.z - 20f );
	}

	[Fact]
	public void DoubleClickingFoodInTheBagFeedsAndABandageHealsAtOnceOrOverTimeByType()
	{
		var (host, player) = Stand( WorldScene.YardPosition + new Vector3( -300f, -200f, 0f ), -90f );
		var health = player.Components.Get<HealthComponent>();
		// Lowers hunger and takes health from 100 down to 40, so feeding and healing both have
		// room to show.
		player.AddHunger( -60f );
		health.ApplyDamage( 60f, null );
		var hunger = player.Hunger;

		// Use puts the food pickup in front into the bag, and two clicks on the first
		// inventory-slot panel make the double click that eats it for 20 hunger.
		host.Execute( "press Use" );
		host.Execute( "press Inventory" );
		host.Execute( "click inventory-slot" );
		host.Execute( "click inventory-slot" );
		Assert.Equal( hunger + 20f, player.Hunger, 0.1f );

		host.Execute( "escape" );
		// Moved in front of the next pickup; the same sequence uses an instant bandage worth 25,
		// taking health from 40 to 65.
		player.WorldPosition = WorldScene.YardPosition + new Vector3( 0f, -200f, 0f );
		host.Execute( "press Use" );
		host.Execute( "press Inventory" );
		host.Execute( "click inventory-slot" );
		host.Execute( "click inventory-slot" );
		Assert.Equal( 40f + 25f, health.CurrentHealth, 0.01f );
		host.Execute( "escape" );

		// An over-time bandage: the test expects 70 after one second and 75 after two more, so
		// healing stops once the item has given its amount.
		player.UseHealItem( new HealItemDefinition( "bandage", HealItemType.OverTime, 0f, 5f, 2f ) );
		host.Tick( 60 );
		Assert.Equal( 70f, health.CurrentHealth, 0.2f );
		host.Tick( 120 );
		Assert.Equal( 75f, health.CurrentHealth, 0.2f );
	}

	[Fact]
	public void ESitsOnASeatThePlayerFollowsItVaultLeavesAndTheVanDoorTakesThePlayerInAndOut()
	{
		var (host, player) = Stand( Vector3.Zero, 0f );
		var van = Named( "Van" );
		var seat = van.Children.Single( go => go.Name == "Seat" );
		var door = van.Children.Single( go => go.Name == "Door" );
		// 100 units +y of the seat on the ground and facing -y, so the seat is straight ahead.
		player.WorldPosition = seat.WorldPosition.WithZ( 0f ) + new Vector3( 0f, 100f, 0f );
		player.WorldRotation = Rotation.FromYaw( -90f );

		host.Execute( "press Use" );
		Assert.Same( seat, player.SyncedSeat );
		van.WorldPosition += new Vector3( 100f, 0f, 0f );
		host.Tick( 1 );
		// One tick after the van moves, the seated player is at the seat's exact position, so the
		// seat carries the player along.
		Assert.Equal( seat.WorldPosition, player.WorldPosition );

		// Vault leaves the seat; moving the van back afterward leaves the player behind.
		host.Execute( "press Vault" );
		Assert.Null( player.SyncedSeat );
		van.WorldPosition -= new Vector3( 100f, 0f, 0f );
		host.Tick( 1 );
		Assert.NotEqual( seat.WorldPosition, player.WorldPosition );

		// 100 units -y of the door and facing +y toward it.
		player.WorldPosition = door.WorldPosition + new Vector3( 0f, -100f, 0f );
		player.WorldRotation = Rotation.FromYaw( 90f );
		host.Execute( "press Use" );
		Assert.Same( van, player.GameObject.Parent );
		Assert.Same( van, player.SyncedInteriorVehicle );
		// Going in parents the player to the van and places them 50 units +y of the door, inside.
		Assert.True( (player.WorldPosition - (door.WorldPosition + new Vector3( 0f, 50f, 0f ))).Length < 0.01f );

		// Turning back to face the door from inside; the tick applies the rotation before Use
		// picks the door again.
		player.WorldRotation = Rotation.FromYaw( -90f );
		host.Tick( 1 );
		host.Execute( "press Use" );
		Assert.NotSame( van, player.GameObject.Parent );
		Assert.Null( player.SyncedInteriorVehicle );
		// Going out unparents the player and places them 80 units -y of the door, outside.
		Assert.True( (player.WorldPosition - (door.WorldPosition + new Vector3( 0f, -80f, 0f ))).Length < 0.01f );

		// Dying inside the van takes the player out of it.
		player.RequestEnterInterior( van, door.Components.Get<VehicleInteriorDoor>() );
		// Lethal damage while inside is expected to clear the interior vehicle and the parent at
		// once, with no tick.
		player.Components.Get<HealthComponent>().ApplyDamage( 1000f, null );
		Assert.Null( player.SyncedInteriorVehicle );
		Assert.NotSame( van, player.GameObject.Parent );
	}
}
