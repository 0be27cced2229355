/*
 * Type-keyed publish/subscribe in which each event type maps to one multicast delegate that
 * handlers are combined into and removed from.
 */
using System;
using System.Collections.Generic;

namespace MineRex.Core
{
    public sealed class EventBus
    {
        private readonly Dictionary<Type, Delegate> _handlers = new Dictionary<Type, Delegate>();

        public void Subscribe<T>(Action<T> handler)
        {
            if (handler == null)
                throw new ArgumentNullException(nameof(handler));

            Type type = typeof(T);
            _handlers.TryGetValue(type, out Delegate existing);
            _handlers[type] = Delegate.Combine(existing, handler);
        }

        public void Unsubscribe<T>(Action<T> handler)
        {
            if (handler == null)
                return;

            Type type = typeof(T);
            if (!_handlers.TryGetValue(type, out Delegate existing))
                return;

            Delegate updated = Delegate.Remove(existing, handler);
            // Removing the last handler drops the key, so Publish then finds nothing for that
            // type.
            if (updated == null)
                _handlers.Remove(type);
            else
                _handlers[type] = updated;
        }

        public void Publish<T>(T evt)
        {
            // Lookup uses T exactly, so a base-type handler misses events published as a derived
            // type; a throwing handler stops those after it.
            if (_handlers.TryGetValue(typeof(T), out Delegate existing))
                ((Action<T>)existing)(evt);
        }

        public void Clear() => _handlers.Clear();
    }
}
