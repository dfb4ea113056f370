using Sandbox;
using Sandbox.Main.Prefabs.Game.Mobs.Shared.Visual.Structs;

namespace Sandbox.Main.Prefabs.Game.Mobs.Flyer;

public class FlyerAttack
{
}
