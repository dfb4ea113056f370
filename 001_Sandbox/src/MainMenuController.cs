/// <summary>
/// Forwards each menu button click to the matching MainMenuLogic action; the class has no state or
/// logic of its own.
/// </summary>
public sealed class MainMenuController : Component
{
    [RequireComponent]
    public MainMenuLogic MainMenuLogic { get; set; }

    public void onPlayClicked() => MainMenuLogic.play();

    public void onQuitClicked() => MainMenuLogic.quit();

    public void onSettingsClicked() => MainMenuLogic.openSettings();

    public void onMainMenuClicked() => MainMenuLogic.openMainScreen();

    public void onCreditsClicked() => MainMenuLogic.openCredits();
}
