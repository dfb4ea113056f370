/// <summary>
/// Maps the keyboard to cutscene navigation each frame. Enter advances only on the frame it goes
/// down, compared with the previous frame's state. Right also advances, and Left goes back only
/// when an earlier slide exists.
/// </summary>
[Title("Cutscene Controller")]
[Category("UI")]
public sealed class CutsceneController : Component
{
	[Sandbox.RequireComponent]
	public CutsceneLogic CutsceneLogic { get; set; }

	private bool enterWasDown;

	protected override void OnUpdate()
	{
		var enterDown = isEnterDown();
		if ( enterDown && !enterWasDown ) {
			CutsceneLogic.advance();
		}

		if ( Input.Keyboard.Pressed( "LEFT" ) && CutsceneLogic.CanGoPrevious ) {
			CutsceneLogic.goPrevious();
		}

		if ( Input.Keyboard.Pressed( "RIGHT" ) ) {
			CutsceneLogic.advance();
		}

		enterWasDown = enterDown;
	}

	private static bool isEnterDown()
	{
		return Input.Keyboard.Down( "ENTER" )
			|| Input.Keyboard.Down( "enter" )
			|| Input.Keyboard.Down( "KP_ENTER" );
	}
}
