/*
 * Folds the button's layout, flags, press state and three sprite hashes into one value, which
 * usually changes whenever any of them does.
 */
using System;

namespace Sandbox.Main.Prefabs.UI.Menu.Visual;

public partial class MenuSpriteButton
{
    /// <summary>
    /// The calls are nested because HashCode.Combine takes at most eight arguments; the innermost
    /// takes eight, and the outer two take four each.
    /// </summary>
    protected override int BuildHash() => HashCode.Combine(
        HashCode.Combine(
            HashCode.Combine( Left, Top, Width, Height, Anchor, Action, IsEnabled, IsVisible ),
            Pixelated,
            ShowDebugOutline,
            isPressing ),
        getSpriteHash( NormalSprite ),
        getSpriteHash( HoverSprite ),
        getSpriteHash( PressedSprite )
    );
}
