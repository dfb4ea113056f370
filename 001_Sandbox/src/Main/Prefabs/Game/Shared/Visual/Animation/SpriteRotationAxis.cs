/*
 * Enumerates the three axes a sprite rotation can use: X, Y and Z.
 */
namespace Sandbox.Main.Prefabs.Game.Shared.Visual.Animation
{
    public enum SpriteRotationAxis
    {
        X,
        Y,
        Z
    }
}
