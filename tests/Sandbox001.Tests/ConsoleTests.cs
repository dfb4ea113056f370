/*
 * Types commands into the debug console and checks what each one prints and changes in the match,
 * then checks the command history after a new scene load. run types a command and returns the
 * lines after its echo; ok says whether all those lines are output. The typed history persists, so
 * "win" is still there after the game scene loads again.
 */
using Sandbox.Main.Prefabs.Game.Console.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Console.BusinessLogic.Interfaces.InterfacesData;
using Sandbox.Main.Prefabs.Game.Crate.BusinessLogic;
using Sandbox.Main.Prefabs.Game.GameState.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Hero.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Mobs.Spawner.BusinessLogic;
using Sandbox001.Example.Scenes;

namespace Sandbox001.Tests;

public class ConsoleTests
{
	[Fact]
	public void CommandsGiveTheirResultsAndTheHistoryComesBackOnTheNextStart()
	{
		var host = Start.Load( GameScenes.Game );
		// No mob or crate of the match's own comes in between the commands' results.
		Start.Get<MobSpawner>().Enabled = false;
		Start.Get<CrateSpawner>().AutoSpawnEnabled = false;
		host.Tick( 90 ); // the hero's startup delay
		// The "}" key opens the console.
		host.Run( "type }" );
		var console = Start.Get<DebugConsoleState>();
		Assert.True( console.IsOpen );

		// The lines a command adds after its "> command" echo, and whether they are output (not errors).
		List<DebugConsoleLine> run( string command )
		{
			var before = console.Lines.Count;
			host.Run( $"type {command}", "key enter" );
			var lines = console.Lines.Skip( before ).ToList();
			// Every command is echoed first with a "> " prefix, and the lines after it are that
			// command's own.
			Assert.Equal( "> " + command, lines[0].Text );
			return lines.Skip( 1 ).ToList();
		}
		// An empty result also counts as ok, since All is true on no lines.
		bool ok( string command ) => run( command ).All( line => line.Kind == DebugConsoleLineKind.Output );

		var hero = Game.ActiveScene.FindAllWithTag( "player" ).Single();
		Assert.Contains( run( "help" ), line => line.Text.Contains( "crate spawn" ) );
		Assert.True( ok( "hero points fill" ) );
		Assert.Equal( hero.Components.Get<HeroProgression>().CurrentThreshold, hero.Components.Get<HeroPoints>().Points );
		// The points are already full, so a second fill reports an error line.
		Assert.False( ok( "hero points fill" ) );
		Assert.True( ok( "hero walk stop" ) );
		Assert.True( hero.Components.Get<HeroMovement>().IsWalkPaused );
		Assert.True( ok( "hero walk resume" ) );
		Assert.False( hero.Components.Get<HeroMovement>().IsWalkPaused );
		Assert.Contains( run( "hero upgrade list" ), line => line.Text.Contains( "heal — lvl 0/5" ) );
		Assert.True( ok( "hero upgrade heal" ) );
		Assert.True( ok( "enemy points fill" ) );
		Assert.True( Start.Get<EnemyState>().HasBoard );
		Assert.Contains( run( "enemy upgrade list" ), line => line.Text.Contains( "boss — lvl 0/5" ) );
		Assert.True( ok( "enemy upgrade boss" ) );
		// An unknown upgrade name fails.
		Assert.False( ok( "enemy upgrade bosses" ) );
		Assert.True( ok( "boss summon" ) );
		Assert.Single( Game.ActiveScene.FindAllWithTag( "boss" ) );
		// Only one boss can be summoned at a time.
		Assert.False( ok( "boss summon" ) );
		Assert.True( ok( "crate spawn 300" ) );
		Assert.Single( Game.ActiveScene.FindAllWithTag( "crate" ) );
		Assert.True( ok( "player damage 10" ) );
		Assert.Equal( 490f, hero.Components.Get<HeroHealth>().CurrentHealth );
		Assert.Equal( DebugConsoleLineKind.Error, Assert.Single( run( "xyz" ) ).Kind );

		// Two steps back pass "xyz" and reach "player damage 10"; one step forward returns to
		// "xyz".
		host.Run( "key up", "key up" );
		Assert.Equal( "player damage 10", console.Buffer );
		host.Run( "key down" );
		Assert.Equal( "xyz", console.Buffer );
		// Three backspaces clear the three characters of "xyz", so "win" is typed into an empty
		// buffer.
		host.Run( "key backspace", "key backspace", "key backspace" );

		Assert.True( ok( "win" ) );
		// Winning leaves the match for the main menu.
		Assert.NotNull( Start.Get<MainMenuLogic>() );

		new Scene().Load( GameScenes.Game );
		host.Run( "type }", "key up" );
		// After a fresh game scene, one step up recalls the last command from the earlier scene.
		Assert.Equal( "win", Start.Get<DebugConsoleState>().Buffer );
	}
}
