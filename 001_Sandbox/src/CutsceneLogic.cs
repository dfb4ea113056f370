/*
 * Keeps a slide index over the inspector-set sprite list, skipping null entries, and finishes by
 * loading a follow-up scene. advance moves forward, or finishes on the last slide or when there
 * are no slides. finish uses NextScene, or else a scene chained by MainMenuLogic. Before loading,
 * it sets or clears the menu's pending credits flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;

[Title("Cutscene Logic")]
[Category("UI")]
public sealed class CutsceneLogic : Component
{
	[Property]
	[Title("Sprites")]
	public List<Sprite> Sprites { get; set; } = new();

	[Property]
	[Title("Next Scene")]
	public SceneFile NextScene { get; set; }

	[Property]
	[Title("Finish Text")]
	public string FinishText { get; set; } = "Continue";

	[Property]
	[Title("Open Credits On Finish")]
	public bool OpenCreditsOnFinish { get; set; }

	private int currentIndex;

	protected override void OnStart()
	{
		currentIndex = 0;
	}

	public void goPrevious()
	{
		if ( currentIndex > 0 ) {
			currentIndex--;
		}
	}

	public void goNext()
	{
		var sprites = getSprites();
		if ( sprites.Length == 0 ) {
			finish();
			return;
		}

		if ( currentIndex < sprites.Length - 1 ) {
			currentIndex++;
		}
	}

	public void finish()
	{
		loadNextScene();
	}

	/// <summary>
	/// Advances to the next slide, or finishes on the last slide.
	/// </summary>
	public void advance()
	{
		if ( IsLastSprite ) {
			finish();
			return;
		}

		goNext();
	}

	public Sprite CurrentSprite
	{
		get
		{
			var sprites = getSprites();
			if ( sprites.Length == 0 )
				return null;

			// This guards against a stale index left when Sprites changes after navigation.
			if ( currentIndex < 0 || currentIndex >= sprites.Length )
				return null;

			return sprites[currentIndex];
		}
	}

	public int CurrentIndex => currentIndex;

	public bool CanGoPrevious => currentIndex > 0;

	public bool IsLastSprite
	{
		get
		{
			var sprites = getSprites();
			if ( sprites.Length == 0 )
				return true;

			// With three sprites the last slide is index 2, so an index of 2 or more counts as
			// last.
			return currentIndex >= sprites.Length - 1;
		}
	}

	private Sprite[] getSprites()
	{
		if ( Sprites is null || Sprites.Count == 0 )
			return Array.Empty<Sprite>();

		return Sprites.Where( sprite => sprite is not null ).ToArray();
	}

	private void loadNextScene()
	{
		var sceneToLoad = resolveNextScene();
		if ( sceneToLoad is null ) {
			Log.Warning( "CutsceneLogic: NextScene is not assigned in the inspector." );
			return;
		}

		// The flag is set or cleared on every finish, so a value left from an earlier load never
		// carries into this one.
		if ( OpenCreditsOnFinish ) {
			MainMenuLogic.requestCreditsOnNextLoad();
		}
		else {
			MainMenuLogic.clearPendingCreditsOnLoad();
		}

		Scene.Load( sceneToLoad );
	}

	private SceneFile resolveNextScene()
	{
		if ( NextScene is not null )
			return NextScene;

		if ( MainMenuLogic.tryTakeGameSceneAfterIntro( out var chainedScene ) )
			return chainedScene;

		return null;
	}
}
