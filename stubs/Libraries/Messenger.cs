// Stand-in for the DevExpress MVVM messenger, which no package registry serves. It holds only
// Send and Register: each message goes to every handler registered for its type.
using System;
using System.Collections.Generic;
using System.Linq;

namespace DevExpress.Mvvm
{
    public class Messenger
    {
        public static Messenger Default { get; } = new Messenger();

        private readonly List<(object Recipient, Type MessageType, Delegate Action)> _handlers = new List<(object, Type, Delegate)>();

        public void Register<T>(object recipient, Action<T> action)
        {
            lock (_handlers) _handlers.Add((recipient, typeof(T), action));
        }

        public void Send<T>(T message)
        {
            List<Action<T>> actions;
            lock (_handlers) actions = _handlers.Where(h => h.MessageType == typeof(T)).Select(h => (Action<T>)h.Action).ToList();
            foreach (var action in actions) action(message);
        }
    }
}
