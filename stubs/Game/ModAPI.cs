// Stand-in for the game's mod API gateway (Sandbox.ModAPI.MyAPIGateway): network message handlers
// kept per channel, messages sent to clients printed and announced, and binary serialisation
// through protobuf-net.
using System;
using System.Collections.Generic;
using System.IO;
using ProtoBuf;

namespace Sandbox.ModAPI
{
    public static class MyAPIGateway
    {
        /// <summary>The session's network layer; the host makes a new one for each world it loads.</summary>
        public static MyMultiplayer Multiplayer { get; set; } = new MyMultiplayer();

        public static MyUtilities Utilities { get; } = new MyUtilities();
    }

    public class MyMultiplayer
    {
        private readonly Dictionary<ushort, List<Action<ushort, byte[], ulong, bool>>> _handlers =
            new Dictionary<ushort, List<Action<ushort, byte[], ulong, bool>>>();

        /// <summary>Raised for each message sent to clients: channel, bytes, recipient (0 is every other client).</summary>
        public event Action<ushort, byte[], ulong> MessageSent;

        public void RegisterSecureMessageHandler(ushort id, Action<ushort, byte[], ulong, bool> handler)
        {
            lock (_handlers)
            {
                if (!_handlers.TryGetValue(id, out var list)) _handlers[id] = list = new List<Action<ushort, byte[], ulong, bool>>();
                list.Add(handler);
            }
        }

        public void UnregisterSecureMessageHandler(ushort id, Action<ushort, byte[], ulong, bool> handler)
        {
            lock (_handlers)
                if (_handlers.TryGetValue(id, out var list)) list.Remove(handler);
        }

        public void SendMessageToOthers(ushort id, byte[] message, bool reliable = true) => Send(id, message, 0);

        public void SendMessageTo(ushort id, byte[] message, ulong recipient, bool reliable = true) => Send(id, message, recipient);

        private void Send(ushort id, byte[] message, ulong recipient)
        {
            Console.WriteLine($"[network] channel {id}: {message.Length} bytes to {(recipient == 0 ? "all clients" : recipient.ToString())}");
            MessageSent?.Invoke(id, message, recipient);
        }

        /// <summary>Host side: a message arrives on a channel and reaches every handler registered for it.</summary>
        public void Receive(ushort id, byte[] message, ulong senderSteamId, bool fromServer)
        {
            List<Action<ushort, byte[], ulong, bool>> handlers;
            lock (_handlers)
                handlers = _handlers.TryGetValue(id, out var list) ? new List<Action<ushort, byte[], ulong, bool>>(list) : null;
            if (handlers == null)
            {
                Console.WriteLine($"[network] channel {id}: no handler for {message.Length} bytes");
                return;
            }
            foreach (var handler in handlers)
                handler(id, message, senderSteamId, fromServer);
        }
    }

    public class MyUtilities
    {
        public byte[] SerializeToBinary<T>(T obj)
        {
            using (var stream = new MemoryStream())
            {
                Serializer.Serialize(stream, obj);
                return stream.ToArray();
            }
        }

        public T SerializeFromBinary<T>(byte[] data)
        {
            using (var stream = new MemoryStream(data))
                return Serializer.Deserialize<T>(stream);
        }
    }
}
