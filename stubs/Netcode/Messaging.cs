// Stand-in for the networking library's named messages (Unity.Netcode CustomMessagingManager):
// every message sent is kept in Sent (name, target ids, bytes); one addressed to the local client
// id is delivered to the handler registered under its name in this process, as coming from the
// local client id (the other clients' machines are not here). A message sent
// while another is being handled is delivered after that handler returns, as a network would.
using System;
using System.Collections.Generic;
using Unity.Collections;

namespace Unity.Netcode
{
    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        // Stand-in: what was sent, oldest first.
        public sealed class SentMessage
        {
            public string Name;
            public ulong[] Targets;
            public byte[] Bytes;
            public NetworkDelivery Delivery;
        }

        public static readonly List<SentMessage> Sent = new List<SentMessage>();

        private readonly NetworkManager _owner;
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        private readonly Queue<SentMessage> _pending = new Queue<SentMessage>();
        private bool _delivering;

        internal CustomMessagingManager(NetworkManager owner)
        {
            _owner = owner;
        }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback)
        {
            _handlers[name] = callback;
        }

        public void UnregisterNamedMessageHandler(string name)
        {
            _handlers.Remove(name);
        }

        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            SendNamedMessage(messageName, _owner.ConnectedClientsIds, messageStream, networkDelivery);
        }

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            Send(messageName, new[] { clientId }, messageStream, networkDelivery);
        }

        public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (clientIds == null) throw new ArgumentNullException(nameof(clientIds));
            var targets = new ulong[clientIds.Count];
            for (int i = 0; i < targets.Length; i++) targets[i] = clientIds[i];
            Send(messageName, targets, messageStream, networkDelivery);
        }

        // Stand-in for tests (the real library has no such call): a named message arriving from
        // another client's machine (those are not here), handed to this process's handler as sent
        // by that client.
        public void ReceiveFrom(ulong senderClientId, string name, byte[] bytes)
        {
            if (!_handlers.TryGetValue(name, out HandleNamedMessageDelegate handler)) return;
            using var reader = new FastBufferReader(bytes, Allocator.Temp);
            handler(senderClientId, reader);
        }

        private void Send(string name, ulong[] targets, FastBufferWriter stream, NetworkDelivery delivery)
        {
            if (!_owner.IsListening) throw new InvalidOperationException("Can't send a named message while not listening");
            var message = new SentMessage { Name = name, Targets = targets, Bytes = stream.ToArray(), Delivery = delivery };
            lock (Sent) Sent.Add(message);
            _pending.Enqueue(message);
            if (_delivering) return;
            _delivering = true;
            try
            {
                while (_pending.Count > 0)
                {
                    SentMessage next = _pending.Dequeue();
                    if (Array.IndexOf(next.Targets, _owner.LocalClientId) < 0) continue;
                    if (!_handlers.TryGetValue(next.Name, out HandleNamedMessageDelegate handler)) continue;
                    using var reader = new FastBufferReader(next.Bytes, Allocator.Temp);
                    handler(_owner.LocalClientId, reader);
                }
            }
            finally
            {
                _delivering = false;
            }
        }
    }
}
