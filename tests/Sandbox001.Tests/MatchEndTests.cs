/*
 * Drives the two ends of a match and the match's time controls. The hero's death plays a blackout
 * that loads the menu's main screen. The timer running out plays a rocket cutscene that ends on
 * the credits. The tests also cover the timer's minutes and seconds, pausing with escape, and
 * reading views through the Views helper. Each cutscene is stepped one frame at a time, and the
 * view or phase is checked on every frame.
 */
using System.Reflection;
using Sandbox.Main.Prefabs.Game.Hero.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Match.DeathCutscene.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Match.DeathCutscene.Visual.UI;
using Sandbox.Main.Prefabs.Game.Match.LoseCutscene.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Match.Timer.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Match.Timer.Visual.UI;
using Sandbox.UI;
using Sandbox001.Example.Scenes;

namespace Sandbox001.Tests;

public class MatchEndTests
{
	[Fact]
	public void TheHerosDeathBlacksTheScreenOutAndThenLoadsTheWinScene()
	{
		var host = Start.Load( GameScenes.Game );
		var death = Start.Get<DeathCutscene>();
		var view = Start.Get<DeathCutsceneBlackoutHud>();
		Game.ActiveScene.FindAllWithTag( "player" ).Single().Components.Get<HeroHealth>().damage( 1000f );

		var fractions = new List<float>();
		// Up to 600 frames are run, and each one must match the blackout fraction with the view.
		// The "visible" class appears only once the fraction is above 0.
		for ( var frame = 0; frame < 600 && !death.IsFinished; frame++ )
		{
			host.Tick( 1 );
			Assert.True( death.IsActive );
			Assert.Equal( death.BlackoutFraction, Views.Shown<float>( view, "Fraction" ) );
			Assert.Equal( death.BlackoutFraction > 0f, view.Panel.HasClass( "visible" ) );
			fractions.Add( death.BlackoutFraction );
		}

		Assert.True( death.IsFinished );
		// The fractions never decrease, pass through values strictly between 0 and 1, and run from
		// 0 to 1.
		Assert.Equal( fractions.Order(), fractions );
		Assert.Contains( fractions, fraction => fraction is > 0f and < 1f );
		Assert.Equal( [0f, 1f], [fractions[0], fractions[^1]] );
		// One more frame lets the finished cutscene load the menu on its main screen.
		host.Tick( 1 );
		Assert.Equal( MenuScreen.Main, Start.Get<MainMenuLogic>().CurrentScreen );
	}

	[Fact]
	public void TheTimersEndFliesTheHeroAwayShowsTheEndScreenAndLoadsTheLoseSceneWithCredits()
	{
		var host = Start.Load( GameScenes.Game );
		var lose = Start.Get<LoseCutscene>();
		var hero = Game.ActiveScene.FindAllWithTag( "player" ).Single();
		var camera = Game.ActiveScene.Camera.GameObject;
		var offset = camera.WorldPosition - hero.WorldPosition;
		host.Tick( 90 ); // the hero's startup delay, after which the cutscene can stop his walk
		hero.WorldPosition += new Vector3( 400f, 300f, 0f ); // away from where the camera was built
		// A two second duration ends the match soon after the hero's startup delay.
		Start.Get<MatchTimer>().Duration = 2f;

		var phases = new List<string>();
		Vector3? heroAtStart = null;
		for ( var frame = 0; frame < 900 && !lose.IsFinished; frame++ )
		{
			host.Tick( 1 );
			if ( lose.IsActive )
				heroAtStart ??= hero.WorldPosition;
			var endScreen = ConsoleHost.FindPanel( "end-screen" ) is not null;
			// Each frame gets one phase label. The rocket's burn before and after the hero is
			// disabled tells landing apart from takeoff.
			phases.Add( !lose.IsActive ? "match"
				: lose.IsFinished ? "finished"
				: lose.IsEndScreenActive && endScreen ? "end screen"
				: lose.IsRocketBurning ? (hero.Enabled ? "rocket lands" : "takeoff")
				: hero.Enabled ? "hero walks in" : "waits" );
		}

		Assert.Equal( ["match", "rocket lands", "hero walks in", "waits", "takeoff", "end screen", "finished"],
			phases.Where( ( phase, i ) => i == 0 || phase != phases[i - 1] ) );
		Assert.True( (camera.WorldPosition - (heroAtStart.Value + offset)).Length < 1f ); // glided back to its pose under the hero
		host.Tick( 2 );
		// Two frames after the cutscene finishes, the menu is on its credits screen.
		Assert.Equal( MenuScreen.Credits, Start.Get<MainMenuLogic>().CurrentScreen );
	}

	[Fact]
	public void TheTimerCountsDownInGameTimeAsMinutesAndSeconds()
	{
		var host = Start.Load( GameScenes.Game );
		var view = Start.Get<MatchTimerHud>();
		Assert.Equal( "1:00", Views.Text( view, "timer" ) );

		host.Tick( 60 );
		// Sixty frames take the timer from 1:00 to 0:59.
		Assert.Equal( "0:59", Views.Text( view, "timer" ) );

		// 61.5 seconds, less one frame, shows as 1:01: whole minutes, then the remaining whole
		// seconds.
		Start.Get<MatchTimer>().Duration = 61.5f;
		host.Tick( 1 );
		Assert.Equal( "1:01", Views.Text( view, "timer" ) );
	}

	[Fact]
	public void EscapePausesGameTimeResumeGoesOnAndMainMenuLoadsTheMenu()
	{
		var host = Start.Load( GameScenes.Game );
		var timer = Start.Get<MatchTimer>();
		Assert.Null( ConsoleHost.FindPanel( "Resume" ) );

		// Escape opens the pause panel and sets TimeScale to 0. Another 60 frames then leave
		// RemainingSeconds unchanged.
		host.Run( "escape", "tick 60" );
		Assert.NotNull( ConsoleHost.FindPanel( "Resume" ) );
		Assert.Equal( 0f, Game.ActiveScene.TimeScale );
		var paused = timer.RemainingSeconds;
		host.Run( "tick 60" );
		Assert.Equal( paused, timer.RemainingSeconds );

		host.Run( "click Resume", "tick 60" );
		Assert.Null( ConsoleHost.FindPanel( "Resume" ) );
		Assert.Equal( 1f, Game.ActiveScene.TimeScale );
		Assert.True( timer.RemainingSeconds < paused );

		// Main Menu on the pause panel loads the menu scene on its main screen.
		host.Run( "escape", "click Main Menu" );
		Assert.Equal( MenuScreen.Main, Start.Get<MainMenuLogic>().CurrentScreen );
	}
}

/// <summary>What a view shows: the text of its panel with a class, or a value its render tree is built from.</summary>
internal static class Views
{
	/// <summary>
	/// Takes the first panel with the class and the single Label inside it. Zero or several labels
	/// there make Single throw.
	/// </summary>
	public static string Text( PanelComponent view, string className ) =>
		view.Panel.Descendants.First( panel => panel.HasClass( className ) ).Descendants.OfType<Label>().Single().Text;

	/// <summary>
	/// Reads a non-public instance property by reflection. An unknown name makes GetProperty return
	/// null, and GetValue then throws.
	/// </summary>
	public static T Shown<T>( PanelComponent view, string property ) =>
		(T)view.GetType().GetProperty( property, BindingFlags.Instance | BindingFlags.NonPublic ).GetValue( view );
}
