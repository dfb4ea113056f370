/*
 * Walks the intro slides with the arrow and enter keys: RIGHT and LEFT step the index, and enter
 * on the last slide (index 2) loads the game scene, whose match flow component is then found.
 */
using Sandbox001.Example.Scenes;

namespace Sandbox001.Tests;

public class IntroTests
{
	[Fact]
	public void KeysMoveThroughTheSlidesAndTheLastFinishLoadsTheGame()
	{
		var host = Start.Load( GameScenes.Menu );
		host.Run( "click Play" );
		var intro = Start.Get<CutsceneLogic>();

		host.Run( "key RIGHT" );
		Assert.Equal( 1, intro.CurrentIndex );
		host.Run( "key LEFT" );
		Assert.Equal( 0, intro.CurrentIndex );
		// Two enters move from slide 0 to slide 2 without leaving the intro, so the match flow is
		// not loaded yet.
		host.Run( "key enter", "key enter" );
		Assert.Equal( 2, intro.CurrentIndex );
		Assert.Null( Start.Get<Sandbox.Main.Prefabs.Game.Match.Flow.BusinessLogic.Game>() );

		host.Run( "key enter" );
		Assert.NotNull( Start.Get<Sandbox.Main.Prefabs.Game.Match.Flow.BusinessLogic.Game>() );
	}
}
