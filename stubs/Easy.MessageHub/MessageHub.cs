// Stand-in for the Easy.MessageHub package (not served by the registry here): an in-process
// publish/subscribe hub. Every subscriber of a message's type is called, in the order of
// subscription, on the publishing thread.
using System;
using System.Collections.Generic;

namespace Easy.MessageHub
{
    public interface IMessageHub : IDisposable
    {
        Guid Subscribe<T>(Action<T> action);
        void Unsubscribe(Guid token);
        void Publish<T>(T message);
    }

    public sealed class MessageHub : IMessageHub
    {
        private readonly object _lock = new object();
        private readonly List<(Guid Token, Type Type, Action<object> Action)> _subscriptions = new();

        public Guid Subscribe<T>(Action<T> action)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            Guid token = Guid.NewGuid();
            lock (_lock)
            {
                _subscriptions.Add((token, typeof(T), message => action((T)message)));
            }

            return token;
        }

        public void Unsubscribe(Guid token)
        {
            lock (_lock)
            {
                _subscriptions.RemoveAll(s => s.Token == token);
            }
        }

        public void Publish<T>(T message)
        {
            List<Action<object>> handlers = new List<Action<object>>();
            lock (_lock)
            {
                foreach (var subscription in _subscriptions)
                {
                    if (subscription.Type.IsAssignableFrom(typeof(T)))
                    {
                        handlers.Add(subscription.Action);
                    }
                }
            }

            foreach (Action<object> handler in handlers)
            {
                // An exception from a handler escapes Publish and skips the handlers after it.
                // Easy.MessageHub catches it per handler and passes it to the global error handler
                // when one is registered.
                handler(message);
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _subscriptions.Clear();
            }
        }
    }
}
