/*
 * Marks methods that raise the cocoon player-hit event; the code generator wraps each marked
 * instance method in a call to EventSystem.onEventCall.
 */
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Events;

namespace Sandbox.Main.Prefabs.Game.Mobs.Cocoon.BusinessLogic.Events;

[AttributeUsage( AttributeTargets.Method )]
[CodeGenerator( CodeGeneratorFlags.WrapMethod | CodeGeneratorFlags.Instance, "Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Events.EventSystem.onEventCall" )]
public sealed class CocoonPlayerHitAttribute : EventAttribute;
