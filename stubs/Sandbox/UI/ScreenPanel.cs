// Stand-in for the game engine: the components that show a PanelComponent's panels on screen or in the
// world. Nothing is drawn: they hold their settings.
namespace Sandbox;

public class ScreenPanel : Component
{
	[Property] public float Opacity { get; set; } = 1f;
	[Property] public float Scale { get; set; } = 1f;
}

public class WorldPanel : Component
{
	[Property] public Vector2 PanelSize { get; set; }
	[Property] public float RenderScale { get; set; } = 1f;
	[Property] public bool LookAtCamera { get; set; }
	[Property] public float InteractionRange { get; set; }
	[Property] public HAlignment HorizontalAlign { get; set; }
	[Property] public VAlignment VerticalAlign { get; set; }

	public enum HAlignment
	{
		Center
	}

	public enum VAlignment
	{
		Center
	}
}
