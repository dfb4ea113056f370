/// <summary>
/// Each frame, fills the HUD with black and stretches the current sprite's texture over the whole
/// screen. Nothing is drawn when there is no sprite, texture or camera.
/// </summary>
[Title("Cutscene Image Visual")]
[Category("UI")]
public sealed class CutsceneImageVisual : Component
{
	[Sandbox.RequireComponent]
	public CutsceneLogic CutsceneLogic { get; set; }

	protected override void OnUpdate()
	{
		var sprite = CutsceneLogic?.CurrentSprite;

		var texture = getSpriteTexture( sprite );
		if ( texture is null )
			return;

		var camera = Scene.Camera;
		if ( camera is null )
			return;

		var paint = camera.Hud;
		paint.DrawRect( new Rect( 0f, 0f, Screen.Width, Screen.Height ), Color.Black );
		paint.DrawTexture( texture, new Rect( 0f, 0f, Screen.Width, Screen.Height ) );
	}

	private static Texture getSpriteTexture( Sprite sprite )
	{
		if ( sprite is null )
			return null;

		// Only animation 0, frame 0 is used, so an animated sprite shows as a still image.
		var animation = sprite.GetAnimation( 0 );
		var frames = animation?.Frames;
		if ( frames is null || frames.Count == 0 )
			return null;

		return frames[ 0 ].Texture;
	}
}
