/// <summary>
/// Actions a menu button can trigger; None is zero, so it is the enum's default value.
/// </summary>
public enum MenuButtonAction {
	None = 0,
	Play,
	Quit,
	Settings,
	MainMenu,
	Credits
}
