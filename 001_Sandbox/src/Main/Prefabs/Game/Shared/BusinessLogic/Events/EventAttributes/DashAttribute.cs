/*
 * Marks instance methods whose calls go through EventSystem.onEventCall, which runs them and then
 * notifies DashAttribute subscribers.
 */
using System;

namespace Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Events.EventAttributes;

[AttributeUsage(AttributeTargets.Method)]
[CodeGenerator(CodeGeneratorFlags.WrapMethod | CodeGeneratorFlags.Instance, "Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Events.EventSystem.onEventCall")]
public class DashAttribute : EventAttribute
{
}
