/*
 * Abstract base attribute, usable only on methods, from which event-marking attributes derive.
 */
using System;

namespace Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Events;

[AttributeUsage(AttributeTargets.Method)]
public abstract class EventAttribute : Attribute
{
}
