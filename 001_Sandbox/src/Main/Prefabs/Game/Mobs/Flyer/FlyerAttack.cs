using Sandbox;

namespace Sandbox.Main.Prefabs.Game.Mobs.Flyer;

/// <summary>
/// Declares a class with no members, so it holds no state or behaviour.
/// </summary>
public class FlyerAttack
{
}
