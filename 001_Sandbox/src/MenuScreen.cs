/// <summary>
/// Menu screens; Main is zero, so it is the default value.
/// </summary>
public enum MenuScreen {
	Main = 0,
	Settings,
	Credits
}
