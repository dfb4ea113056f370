/*
 * Child mob attack with no logic of its own; all behaviour comes from MobTouchAttack.
 */
using Sandbox.Main.Prefabs.Game.Mobs.Shared.BusinessLogic;

namespace Sandbox.Main.Prefabs.Game.Mobs.Child.BusinessLogic;

public class ChildAttack : MobTouchAttack
{
}
