/*
 * Covers the world's streaming chunks and its menus. Chunks load, hide and unload with the
 * player's distance, and rebuild the same trees and deer when the player returns. It also checks
 * the encyclopedia's chapters and pages, and the P menu's saved options, key rebinding and return
 * to the main menu.
 */
using System.Text.Json;
using Sandbox.UI;
using Sandbox003.Example.Scenes;

namespace Sandbox003.Tests;

public class WorldMenuTests
{
	/// <summary>
	/// Ticks one frame at a time until done holds or maxTicks have passed, then checks once more,
	/// so a condition met on the last tick still counts; with maxTicks 0 the condition is only
	/// evaluated.
	/// </summary>
	private static bool TickUntil( ConsoleHost host, Func<bool> done, int maxTicks )
	{
		for ( var i = 0; i < maxTicks && !done(); i++ )
			host.Tick( 1 );
		return done();
	}

	[Fact]
	public void ChunksStreamAroundThePlayerWithTheForestsTreesAndDeerAndUnloadWhenFar()
	{
		var host = World.Load( GameScenes.World );
		var player = GameManager.LocalPlayer;
		var chunks = Game.ActiveScene.GetAllComponents<WorldChunkManager>().Single();
		GameObject ChunkAt( Vector3 position ) => chunks.GetChunkContainerForWorldPosition( position );
		List<GameObject> Trees( GameObject chunk ) => chunk.Children.Where( c => c.Tags.Has( "vegetation" ) ).ToList();
		List<GameObject> Deer( GameObject chunk ) => chunk.Children.Where( c => c.Components.Get<AnimalAiController>( true ) != null ).ToList();

		// In the forest: its chunk and the four beside it load (the diagonal ones are beyond the load radius).
		var forest = WorldScene.ForestPosition;
		player.WorldPosition = forest;
		// The four neighbours lie 1000 away along each axis, while the diagonal at (1000, 1000),
		// about 1414 away, must stay unloaded.
		Vector3[] beside = [new( 1000f, 0f, 0f ), new( -1000f, 0f, 0f ), new( 0f, 1000f, 0f ), new( 0f, -1000f, 0f )];
		Assert.True( TickUntil( host, () => beside.All( b => ChunkAt( forest + b ) != null ), 150 ) );
		Assert.NotNull( ChunkAt( forest ) );
		Assert.Null( ChunkAt( forest + new Vector3( 1000f, 1000f, 0f ) ) );
		var chunk = ChunkAt( forest );
		var trees = Trees( chunk ).Select( t => t.WorldPosition ).ToList();
		var deer = Deer( chunk );
		Assert.NotEmpty( trees );
		Assert.NotEmpty( deer );

		// Out of its render radius it is hidden with its deer; far away it is unloaded with them, and the plains load.
		player.WorldPosition = forest + new Vector3( 1500f, 0f, 0f );
		// At 1500 away the chunk is only disabled, within 20 ticks, and stays valid with its deer
		// inactive.
		Assert.True( TickUntil( host, () => !chunk.Enabled, 20 ) );
		Assert.True( chunk.IsValid );
		Assert.All( deer, d => Assert.False( d.Active ) );

		var plains = forest + new Vector3( 0f, 4000f, 0f );
		player.WorldPosition = plains;
		// At 4000 away along y the chunk is destroyed with its deer, and the plains chunk loads
		// with no children.
		Assert.True( TickUntil( host, () => !chunk.IsValid && ChunkAt( plains ) != null, 150 ) );
		Assert.All( deer, d => Assert.False( d.IsValid ) );
		Assert.Empty( ChunkAt( plains ).Children );

		// Back in the forest: the same seed places the same trees, and the chunk's deer come back with it.
		player.WorldPosition = forest;
		Assert.True( TickUntil( host, () => ChunkAt( forest ) != null, 150 ) );
		// Tree positions must match the first visit in order, and the deer count must be the same.
		Assert.Equal( trees, Trees( ChunkAt( forest ) ).Select( t => t.WorldPosition ) );
		Assert.Equal( deer.Count, Deer( ChunkAt( forest ) ).Count );
	}

	[Fact]
	public void EncyclopediaKeyOpensTheCatalogsChaptersWhosePagesTurnAndEscapeClosesIt()
	{
		var host = World.Load( GameScenes.World );

		host.Execute( "press Encyclopedia" );
		Assert.True( HUDHelper.IsEncyclopediaOpen );
		// The first chapter must show its recipe with a ×10 ingredient row and the page counter 1
		// / 2.
		Assert.NotNull( ConsoleHost.FindPanel( "Feu de camp" ) );
		Assert.Contains( ConsoleHost.FindPanel( "hud-ency-recipe-row" ).Descendants, p => p is Label { Text: "×10" } );
		Assert.NotNull( ConsoleHost.FindPanel( "Pages 1 / 2" ) );

		// Suivant turns to page 2, and Ressources switches chapter.
		host.Execute( "click Suivant" );
		Assert.NotNull( ConsoleHost.FindPanel( "Stockage sur le wagon" ) );
		Assert.NotNull( ConsoleHost.FindPanel( "Pages 2 / 2" ) );
		host.Execute( "click Ressources" );
		Assert.NotNull( ConsoleHost.FindPanel( "Tombe des arbres abattus" ) );

		// Escape closes the book and removes its panel.
		host.Execute( "escape" );
		Assert.False( HUDHelper.IsEncyclopediaOpen );
		Assert.Null( ConsoleHost.FindPanel( "hud-ency-book" ) );
	}

	[Fact]
	public void PMenuSavesItsOptionsRebindsThroughTheGameInstanceAndReturnsToTheMenu()
	{
		var host = World.Load( GameScenes.World );
		host.Execute( "key p" );
		Assert.True( HUDHelper.IsEscapeMenuOpen );

		host.Execute( "click Options" );
		host.Execute( "click Accessibilit" );
		// The button label shows the current value. Clicking ": Non" turns high contrast on and
		// writes highContrastUi true to the JSON in FileSystem.Data, and the relabelled ": Oui"
		// turns it off.
		host.Execute( "click Contraste élevé : Non" );
		Assert.True( ClientLocalSettings.HighContrastUi );
		var saved = JsonDocument.Parse( FileSystem.Data.ReadAllText( "the_first_spark_client_settings.json" ) );
		Assert.True( saved.RootElement.GetProperty( "highContrastUi" ).GetBoolean() );
		host.Execute( "click Contraste élevé : Oui" );
		Assert.False( ClientLocalSettings.HighContrastUi );

		host.Execute( "click Contrôles" );
		// Clicking the action waits for the next key, and pressing k rebinds it so the row shows
		// -> K.
		host.Execute( "click Attaquer" );
		host.Execute( "key k" );
		Assert.NotNull( ConsoleHost.FindPanel( "Attaquer / tirer -> K" ) );

		host.Execute( "click Retour" );
		// Returning to the menu must close the escape menu, stop networking and leave no
		// GameManager, with START showing.
		host.Execute( "click Retour au menu" );
		host.Tick( 1 );
		Assert.False( HUDHelper.IsEscapeMenuOpen );
		Assert.False( Networking.IsActive );
		Assert.NotNull( ConsoleHost.FindPanel( "START" ) );
		Assert.Empty( Game.ActiveScene.GetAllComponents<GameManager>() );
	}
}
