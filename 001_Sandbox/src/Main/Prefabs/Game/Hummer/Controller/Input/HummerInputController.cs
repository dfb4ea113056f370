/*
 * Each frame, a fresh press of Attack1 makes the attached Hummer strike, unless gameplay is
 * paused.
 */
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;

namespace Sandbox.Main.Prefabs.Game.Hummer.Controller.Input;

[Title("Hummer Input Controller")]
[Category("Hummer")]
public sealed class HummerInputController : Component
{
    [RequireComponent]
    public BusinessLogic.Hummer? Hummer { get; set; }

    protected override void OnUpdate()
    {
        // This runs every frame, before either early return.
        Mouse.Visibility = MouseVisibility.Auto;

        if ( !Sandbox.Input.Pressed( "Attack1" ) )
            return;

        if ( GameplayPause.IsActive( Scene ) )
            return;

        Hummer?.strike();
    }
}
