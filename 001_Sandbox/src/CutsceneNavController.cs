/// <summary>
/// Button handlers that call CutsceneLogic only when the action fits the current slide. Previous
/// needs an earlier slide, Next works on any slide but the last, and Finish works only on the last.
/// </summary>
[Title("Cutscene Nav Controller")]
[Category("UI")]
public sealed class CutsceneNavController : Component
{
	[Sandbox.RequireComponent]
	public CutsceneLogic CutsceneLogic { get; set; }

	public void onPreviousClicked()
	{
		if ( CutsceneLogic is null )
			return;

		if ( !CutsceneLogic.CanGoPrevious )
			return;

		CutsceneLogic.goPrevious();
	}

	public void onNextClicked()
	{
		if ( CutsceneLogic is null )
			return;

		if ( CutsceneLogic.IsLastSprite )
			return;

		CutsceneLogic.goNext();
	}

	public void onFinishClicked()
	{
		if ( CutsceneLogic is null )
			return;

		if ( !CutsceneLogic.IsLastSprite )
			return;

		CutsceneLogic.finish();
	}
}
