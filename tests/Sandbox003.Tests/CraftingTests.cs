/*
 * Stands the player beside each workshop station, or on the train's flatcar, and feeds stations
 * items as world pickups: either spawned above the station or dragged out of the open bag. The
 * tests check the workbench's slots and recipes, the campfire's cooking, the furnace's smelting,
 * the sawmill's sawing, and building and destroying a workbench on the flatcar. Slots, staging,
 * ready outputs and nearby pickups are compared as resource id plus count.
 */
using Sandbox003.Example.Scenes;

using static Sandbox003.Tests.World;

namespace Sandbox003.Tests;

public class CraftingTests
{
	/// <summary>Drops a pickup of <paramref name="count"/> x <paramref name="resourceId"/> just above <paramref name="on"/>.</summary>
	private static GameObject Drop( Component on, string resourceId, int count, ConsoleHost host )
	{
		// The pickup is spawned 30 units above the station, and two frames let it fall and be
		// taken in.
		var go = WorldPickupSpawner.SpawnAt( Game.ActiveScene, on.WorldPosition + Vector3.Up * 30f, Rotation.Identity, InventoryItem.FromResource( resourceId, count ) );
		host.Tick( 2 );
		return go;
	}

	/// <summary>
	/// Puts <paramref name="count"/> x <paramref name="resourceId"/> in the open bag and drags it out over the world: it falls
	/// 55 units in front of the player.
	/// </summary>
	private static void DropFromBag( ConsoleHost host, string resourceId, int count )
	{
		GameManager.LocalPlayer.Components.Get<PlayerInventory>().TryAddItem( InventoryItem.FromResource( resourceId, count ) );
		host.Tick( 1 );
		// The bag entry is found by its label, the display name followed by "x" and the count, and
		// dropped at screen point (1500, 300) over the world.
		host.Drag( $"{GameItemCatalog.GetDisplayName( resourceId )} x{count}", 1500, 300 );
		host.Tick( 2 );
	}

	private static List<InventoryItem> PickupsNear( Vector3 position, float radius = 150f ) =>
		Game.ActiveScene.GetAllComponents<WorldPickup>().Where( p => (p.WorldPosition - position).WithZ( 0f ).Length < radius ).Select( p => p.BuildItem() ).ToList();

	private static void Point( ConsoleHost host, Vector3 world )
	{
		var screen = Game.ActiveScene.GetAllComponents<CameraComponent>().Single().PointToScreenNormal( world );
		host.Execute( $"mouse {(int)(screen.x * Screen.Width)} {(int)(screen.y * Screen.Height)}" );
		// One frame lets the moved mouse reach the game.
		host.Tick( 1 );
	}

	[Fact]
	public void PickupsDroppedOnTheWorkbenchFillItsSlotsARecipeWithItsInputsIsCraftedFromThemAndOneWithoutIsRefused()
	{
		var (host, player) = Stand( WorldScene.WorkshopPosition + new Vector3( 0f, -55f, 0f ), 90f );
		var bench = Named<WorkbenchBuildable>( "Workbench" );
		host.Execute( "press Use" );
		Assert.Same( bench, HUDHelper.ActiveWorkbenchForUi );

		DropFromBag( host, "fiber", 10 );
		Drop( bench, "fiber", 2, host );
		Drop( bench, "stick", 2, host );
		// Separate drops fill separate slots: the bag's 10 fiber and the dropped 2 fiber do not
		// merge, and slot 3 stays empty.
		Assert.Equal( ["fiber10", "fiber2", "stick2", null], Enumerable.Range( 0, 4 ).Select( i => bench.GetSlotForUi( i ) is { } it ? it.ResourceId + it.ResourceCount : null ) );
		Assert.True( bench.IsRecipeCraftable( WorkbenchBuildable.CraftRecipeId.Trame ) );
		Assert.False( bench.IsRecipeCraftable( WorkbenchBuildable.CraftRecipeId.Plan ) );

		// Plan lacks its inputs, so this request changes nothing. The craft click then takes 3
		// fiber from slot 0 and puts 1 thread in slot 3.
		bench.RpcHostTryCraft( (int)WorkbenchBuildable.CraftRecipeId.Plan );
		host.Execute( "click Fabriquer : Fils" );
		Assert.Equal( ["fiber7", "fiber2", "stick2", "thread1"], Enumerable.Range( 0, 4 ).Select( i => bench.GetSlotForUi( i ).ResourceId + bench.GetSlotForUi( i ).ResourceCount ) );

		var bag = player.Components.Get<PlayerInventory>().InventorySlots;
		var free = bag.IndexOf( null );
		bench.RpcHostBenchToPlayerInv( 3, free );
		// Moving slot 3 to the first empty bag slot puts the thread there and empties the bench
		// slot.
		Assert.Equal( ("thread", null), (bag[free].ResourceId, bench.GetSlotForUi( 3 )) );
		host.Execute( "escape" );
	}

	[Fact]
	public void TheCampfireCooksADepositedIngredientIntoItsDishAndWithThePotAWrongMixIntoTheBadDish()
	{
		var (host, player) = Stand( WorldScene.WorkshopPosition + new Vector3( 300f, -55f, 0f ), 90f );
		var fire = Named<CampfireBuildable>( "Campfire" );
		host.Execute( "press Inventory" );
		DropFromBag( host, "rabbit_meat", 1 );
		host.Execute( "press Inventory" );
		Assert.Equal( (int)CampfireBuildable.CampfireCookPhase.Cooking, fire.CookPhaseSync );
		// Three seconds plus 5 frames cook the meat, and the fire's phase becomes SmokedDone.
		host.Tick( 3 * 60 + 5 );
		Assert.Equal( ("cooked_rabbit_meat", (int)CampfireBuildable.CampfireCookPhase.SmokedDone), (fire.ReadyResourceId, fire.CookPhaseSync) );
		host.Execute( "press Use" );
		Assert.Contains( PickupsNear( fire.WorldPosition ), item => item.ResourceId == "cooked_rabbit_meat" );
		var dish = Game.ActiveScene.GetAllComponents<WorldPickup>().Single( pickup => pickup.ResourceId == "cooked_rabbit_meat" );
		// The player stands 50 units east of the dish, facing west toward it, so Use picks it up.
		player.WorldPosition = dish.WorldPosition.WithZ( 0f ) + new Vector3( 50f, 0f, 0f );
		player.WorldRotation = Rotation.FromYaw( 180f );
		host.Tick( 1 );
		host.Execute( "press Use" );
		Assert.False( dish.IsValid );
		host.Execute( "press Inventory" );
		Assert.NotNull( ConsoleHost.FindPanel( "Viande de lapin cuite x1" ) );
		host.Execute( "press Inventory" );

		// Level 1 takes no berries; the pot (metal) raises the fire to level 2, where any mix cooks on E.
		var refused = Drop( fire, "berry", 2, host );
		Assert.Empty( fire.GetStagingForUi() );
		refused.Destroy();
		// Of 3 metal, one becomes the pot and raises the fire to level 2. The other 2 stay on the
		// ground.
		var pots = Drop( fire, "metal", 3, host );
		Assert.Equal( 2, fire.CampfireLevel );
		Assert.Equal( 2, pots.Components.Get<WorldPickup>().ResourceCount );
		pots.Destroy();
		Drop( fire, "berry", 2, host );
		Assert.Equal( 2, fire.GetStagingForUi()["berry"] );
		host.Execute( "press Use" );
		// Berries alone are a wrong mix, and after 5 seconds plus 5 frames they give mauvais_plat.
		host.Tick( 5 * 60 + 5 );
		Assert.Equal( "mauvais_plat", fire.ReadyResourceId );
	}

	[Fact]
	public void TheFurnaceTakesOnlyRecipeIngredientsAndESmeltsThemIntoItsOutput()
	{
		var (host, _) = Stand( WorldScene.WorkshopPosition + new Vector3( 600f, -55f, 0f ), 90f );
		var furnace = Named<MetalFurnaceBuildable>( "MetalFurnace" );
		var berries = Drop( furnace, "berry", 2, host );
		host.Execute( "press Inventory" );
		DropFromBag( host, "metal_piece", 3 );
		host.Execute( "press Inventory" );
		// Only the recipe's metal_piece is staged. The berries stay on the ground.
		Assert.Equal( ["metal_piece"], furnace.GetStagingForUi().Keys );
		berries.Destroy();

		host.Execute( "press Use" );
		host.Tick( 1 );
		// Use empties the staging straight away. After 5 seconds plus 5 frames, one metal is
		// ready, and a second Use drops it nearby.
		Assert.Empty( furnace.GetStagingForUi() );
		host.Tick( 5 * 60 + 5 );
		Assert.Equal( ("metal", 1), (furnace.ReadyResourceId, furnace.ReadyCount) );
		host.Execute( "press Use" );
		host.Tick( 1 );
		Assert.Contains( PickupsNear( furnace.WorldPosition ), item => item.ResourceId == "metal" );
	}

	[Fact]
	public void TheSawmillSawsEachLogOfItsStackIntoThreePlanksWithMouseStrokesThenAPlankIntoSticks()
	{
		var (host, _) = Stand( WorldScene.WorkshopPosition + new Vector3( -300f, -100f, 0f ), 90f );
		var sawmill = Game.ActiveScene.GetAllComponents<SawmillBuildable>().Single();
		// The stack of 2 logs is placed beside the sawmill before Use enters its focus.
		var log = WorldPickupSpawner.SpawnAt( Game.ActiveScene, sawmill.WorldPosition + new Vector3( -30f, -60f, 0f ), Rotation.Identity, InventoryItem.FromResource( "log", 2 ) );
		host.Tick( 2 );
		host.Execute( "press Use" );
		Assert.True( GameManager.LocalPlayer.Components.Get<PlayerFocusController>().IsFocused );

		int Planks() => Game.ActiveScene.GetAllComponents<CarryableProp>().Count( p => p.ResourceKind == "plank" && (p.WorldPosition - sawmill.WorldPosition).Length < 300f );
		// Each frame moves the mouse between y 300 and y 340 as a saw stroke. This goes on for up
		// to 200 frames, until a stick pickup lies near the sawmill.
		for ( var i = 0; i < 200 && PickupsNear( sawmill.WorldPosition ).All( item => item.ResourceId != "stick" ); i++ )
		{
			host.Execute( $"mouse 400 {300 + i % 2 * 40}" );
			host.Tick( 1 );
			// The log stack stays valid until both logs have become 6 planks.
			if ( Planks() < 6 )
				Assert.True( log.IsValid );
		}
		Assert.False( log.IsValid );
		Assert.Equal( 6, Planks() );
		// The loop ends on the first stick drop, a single stick, with 6 planks near the sawmill.
		Assert.Equal( ["stick1"], PickupsNear( sawmill.WorldPosition ).Select( item => item.ResourceId + item.ResourceCount ) );
	}

	[Fact]
	public void TheBuildMenuSelectsAWorkbenchWhoseSiteOnTheFlatcarCanBeDestroyedOrCompletesWithItsMaterialsAndDestroyingItDropsContentsAndMaterials()
	{
		var host = World.Load( GameScenes.World );
		var player = GameManager.LocalPlayer;
		var flatcar = GameManager.Instance.SyncedTrain.Children.First( go => go.Name == "Flatcar" );
		var grid = flatcar.Components.Get<WagonBuildGrid>();
		player.WorldPosition = flatcar.WorldPosition + new Vector3( -100f, 0f, 30f );
		host.Tick( 5 );

		var build = player.Components.Get<WagonBuildController>();
		// WagonBuild enters build mode and Attack2 opens the menu. Clicking the workbench entry
		// selects it and closes the menu.
		host.Execute( "press WagonBuild" );
		host.Execute( "press Attack2" );
		host.Tick( 1 );
		Assert.True( build.IsBuildMenuOpen );
		host.Execute( "click Établi" );
		Assert.Equal( (BuildableType.Workbench, false), (build.SelectedBuildable, build.IsBuildMenuOpen) );

		// The mouse is pointed at cell (30, 10) of the flatcar's grid, and Attack1 places a site
		// there.
		Point( host, grid.GetCellWorldCenter( 30, 10 ) );
		host.Execute( "press Attack1" );
		var site = flatcar.Components.GetAll<WagonConstructionSite>( FindMode.InDescendants ).Single();
		host.Execute( "press WagonDestroyMode" );
		// In destroy mode, holding Attack1 for 50 frames removes the site under the mouse.
		host.Execute( "hold Attack1" );
		host.Tick( 50 );
		host.Execute( "release Attack1" );
		host.Tick( 1 );
		Assert.False( site.IsValid );
		host.Execute( "press WagonDestroyMode" );
		host.Execute( "press Attack1" );
		site = flatcar.Components.GetAll<WagonConstructionSite>( FindMode.InDescendants ).Single();
		Assert.Equal( BuildableType.Workbench, site.Kind );
		host.Execute( "press Inventory" );
		// Every material in the workbench recipe is dropped from the bag onto the new site, and
		// 200 frames let the build complete.
		foreach ( var need in BuildableRecipes.GetMaterials( BuildableType.Workbench ) )
			DropFromBag( host, need.ResourceId, need.Count );
		host.Execute( "press Inventory" );
		host.Tick( 200 );
		// The bag took the player out of build mode.
		host.Execute( "press WagonBuild" );
		Assert.False( site.IsValid );
		var bench = flatcar.Components.GetAll<WorkbenchBuildable>( FindMode.InDescendants ).Single();

		Drop( bench, "pierre", 3, host );
		Assert.Equal( "pierre", bench.GetSlotForUi( 0 ).ResourceId );
		host.Execute( "press WagonDestroyMode" );
		var position = bench.WorldPosition;
		Point( host, position );
		host.Execute( "hold Attack1" );
		host.Tick( 50 );
		host.Execute( "release Attack1" );
		host.Tick( 1 );
		Assert.False( bench.IsValid );
		// Destroying the bench drops its slot contents (3 pierre) and its materials (8 fiber, 4
		// sticks) as pickups, sorted here by name, plus one plank prop within 150 units.
		Assert.Equal( ["fiber8", "pierre3", "stick4"], PickupsNear( position ).Select( item => item.ResourceId + item.ResourceCount ).Order() );
		Assert.Single( Game.ActiveScene.GetAllComponents<CarryableProp>(), p => p.ResourceKind == "plank" && (p.WorldPosition - position).Length < 150f );
	}
}
