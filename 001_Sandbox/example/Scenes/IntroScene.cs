using Sandbox.Main.Prefabs.UI.Cutscene.Visual;

namespace Sandbox001.Example.Scenes;

/// <summary>
/// The intro cutscene: three slides with previous/next/finish; its finish loads the game scene that
/// the menu's Play chained to it.
/// </summary>
public static class IntroScene
{
	public static void Build( Scene scene )
	{
		GameScenes.Object( "Camera" ).Components.Create<CameraComponent>();

		var cutscene = GameScenes.Object( "IntroCutscene" );
		cutscene.Components.Create<ScreenPanel>();
		var logic = cutscene.Components.Create<CutsceneLogic>();
		logic.Sprites = [GameScenes.Sprite( "intro/1" ), GameScenes.Sprite( "intro/2" ), GameScenes.Sprite( "intro/3" )];
		cutscene.Components.Create<CutsceneController>();
		cutscene.Components.Create<CutsceneImageVisual>();
		cutscene.Components.Create<CutsceneNavController>();
		var nav = cutscene.Components.Create<CutsceneNavVisual>();
		nav.LeftArrowSprite = GameScenes.Sprite( "intro/left" );
		nav.RightArrowSprite = GameScenes.Sprite( "intro/right" );
		nav.FinishSprite = GameScenes.Sprite( "intro/finish" );
	}
}
