/*
 * Attribute for instance methods whose CodeGenerator registration wraps each marked method so its
 * call is passed to EventSystem.onEventCall.
 */
using System;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Events;

namespace Sandbox.Main.Prefabs.Game.Mobs.Shared.BusinessLogic.Events;

[AttributeUsage(AttributeTargets.Method)]
[CodeGenerator(CodeGeneratorFlags.WrapMethod | CodeGeneratorFlags.Instance,
    "Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Events.EventSystem.onEventCall")]

public sealed class WeaponHitAttribute : EventAttribute
{
}
