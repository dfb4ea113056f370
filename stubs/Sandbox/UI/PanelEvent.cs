// Stand-in for the game engine: the events handed to panel event handlers.
namespace Sandbox.UI;

public class PanelEvent
{
	internal bool Stopped { get; private set; }

	/// <summary>The parents of the panel don't get this event.</summary>
	public void StopPropagation() => Stopped = true;
}

public class MousePanelEvent : PanelEvent
{
	/// <summary>"mouseleft" or "mouseright".</summary>
	public string Button { get; set; }
}
