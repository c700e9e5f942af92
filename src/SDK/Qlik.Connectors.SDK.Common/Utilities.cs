/*
 * A synchronous, in-process message bus: Subscribe keeps handlers in one list, and Publish calls
 * each handler that accepts the published type, in subscription order. Also holds the pass-through
 * encryption service and the JSON handler contract.
 */
using System;
using System.Collections.Generic;

namespace Qlik.Connectors.SDK.Common.Utilities.EventAggregator
{
    public interface IEventAggregator
    {
        void Subscribe<T>(Action<T> handler);
        void Publish<T>(T message);
    }

    public class EventAggregator : IEventAggregator
    {
        private readonly List<Delegate> handlers = new List<Delegate>();

        public void Subscribe<T>(Action<T> handler) => handlers.Add(handler);

        public void Publish<T>(T message)
        {
            // Looping over a copy lets a handler subscribe during Publish; the new handler sees
            // only later messages.
            foreach (var handler in handlers.ToArray())
                (handler as Action<T>)?.Invoke(message);
        }
    }
}

namespace Qlik.Connectors.SDK.Common.Encryption
{
    public interface IEncryptionService
    {
        string Decrypt(string value);
    }

    public class DummyEncryptionService : IEncryptionService
    {
        public string Decrypt(string value) => value;
    }
}

namespace Qlik.Connectors.SDK.Common.JSON
{
    public interface IJsonRequestHandler
    {
        string Handle(string request);
    }
}
