/*
 * Runs a wrapped method, then calls the handlers registered for the calling component's GameObject
 * and for each event attribute type the method carries. Handlers live in one static table keyed by
 * GameObject and exact attribute type; subscribe fills it and unsubscribe empties it.
 */
using Sandbox.Main.Prefabs.Game.Mobs.Shared.BusinessLogic;
using System;
using System.Collections.Generic;

namespace Sandbox.Main.Prefabs.Game.Shared.BusinessLogic.Events
{
    public static class EventSystem
    {
        public static void onEventCall(WrappedMethod m, params object[] args)
        {
            // The method body always runs first, even when no notification follows.
            m.Resume();

            var script = m.Object as Component;

            if (!script.IsValid())
            {
                return;
            }

            if (m.Attributes == null)
            {
                return;
            }

            foreach (var i in m.Attributes)
            {
                if (i is EventAttribute)
                {
                    // Lookup uses the concrete attribute type, so a subscription to the base
                    // EventAttribute receives nothing.
                    notify(script.GameObject, i.GetType(), args);
                }
            }
        }

        public static void subscribe<TEvent>(GameObject target, Action<object[]> handler)
            where TEvent : EventAttribute
        {
            if (target == null || handler == null)
            {
                return;
            }

            var key = (target, typeof(TEvent));

            if (!subscriptions.TryGetValue(key, out var handlers))
            {
                handlers = new List<Action<object[]>>();
                subscriptions[key] = handlers;
            }

            // Duplicates are kept, so a handler added twice runs twice; each unsubscribe call
            // removes one copy.
            handlers.Add(handler);
        }

        public static void unsubscribe<TEvent>(GameObject target, Action<object[]> handler)
            where TEvent : EventAttribute
        {
            if (target == null || handler == null)
            {
                return;
            }

            var key = (target, typeof(TEvent));

            if (!subscriptions.TryGetValue(key, out var handlers))
            {
                return;
            }

            handlers.Remove(handler);

            if (handlers.Count == 0)
            {
                // Empty lists are dropped so the table holds no dead keys.
                subscriptions.Remove(key);
            }
        }

        static void notify(GameObject target, Type eventType, object[] args)
        {
            if (!subscriptions.TryGetValue((target, eventType), out var handlers))
            {
                return;
            }

            // Iterates a copy, so handlers may subscribe or unsubscribe while being called.
            foreach (var handler in handlers.ToArray())
            {
                handler(args);
            }
        }

        static readonly Dictionary<(GameObject target, Type eventType), List<Action<object[]>>> subscriptions = new();
    }
}
