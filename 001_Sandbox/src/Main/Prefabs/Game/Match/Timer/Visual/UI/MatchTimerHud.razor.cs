using System.Linq;
using Microsoft.AspNetCore.Components.Rendering;
using Sandbox.Main.Prefabs.Game.Match.Timer.BusinessLogic.Interfaces.InterfacesData;

namespace Sandbox.Main.Prefabs.Game.Match.Timer.Visual.UI;

/// <summary>
/// The match timer's label on the HUD: the time left as "m:ss". It looks up the timer each frame
/// until one is found.
/// </summary>
public class MatchTimerHud : PanelComponent
{
	private ITimerData timerData;

	protected override void OnUpdate()
	{
		base.OnUpdate();
		timerData ??= Scene.GetAllComponents<ITimerData>().FirstOrDefault();
	}

	protected override void BuildRenderTree( RenderTreeBuilder builder )
	{
		builder.OpenElement( 0, "root" );
		builder.OpenElement( 1, "div" );
		builder.AddAttribute( 2, "class", "timer" );
		builder.AddContent( 3, DisplayTime );
		builder.CloseElement();
		builder.CloseElement();
	}

	protected override int BuildHash() => DisplayTime.GetHashCode();

	private string DisplayTime => timerData?.DisplayTime ?? "";
}
