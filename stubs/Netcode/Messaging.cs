// Stand-in for Unity Netcode: named messages, their byte buffers and the transport seam they travel through.
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>How a message is delivered; the stand-in's transports are all reliable and ordered.</summary>
    public enum NetworkDelivery
    {
        ReliableFragmentedSequenced,
    }

    /// <summary>
    /// The wire under named messages. The in-process one (LocalMessageTransport) reaches only
    /// this process's own peer; a socket transport for a second process implements the same.
    /// </summary>
    public interface INetworkMessageTransport
    {
        /// <summary>Sends a message from this peer to the peer with the given client id.</summary>
        void Send(ulong targetClientId, string messageName, byte[] payload);

        /// <summary>Hands each message that arrived for this peer to deliver(senderClientId, name, payload).</summary>
        void Poll(Action<ulong, string, byte[]> deliver);
    }

    /// <summary>
    /// Delivers messages to this process's own peer: queued on Send, handed over on the next Poll.
    /// </summary>
    public class LocalMessageTransport : INetworkMessageTransport
    {
        private readonly NetworkManager manager;
        private readonly Queue<(ulong sender, string name, byte[] payload)> queue = new Queue<(ulong, string, byte[])>();

        public LocalMessageTransport(NetworkManager manager)
        {
            this.manager = manager;
        }

        public void Send(ulong targetClientId, string messageName, byte[] payload)
        {
            if (targetClientId != manager.LocalClientId)
                throw new InvalidOperationException("Client " + targetClientId + " can't be reached in this process");
            queue.Enqueue((manager.LocalClientId, messageName, payload));
        }

        public void Poll(Action<ulong, string, byte[]> deliver)
        {
            // Only what was queued before this poll, so a handler that sends again waits a frame.
            for (int n = queue.Count; n > 0; n--)
            {
                var m = queue.Dequeue();
                deliver(m.sender, m.name, m.payload);
            }
        }
    }

    /// <summary>
    /// Named messages: handlers by name, and sending a written buffer to one client or to all.
    /// </summary>
    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager manager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager)
        {
            this.manager = manager;
        }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback)
        {
            handlers[name] = callback;
        }

        public void UnregisterNamedMessageHandler(string name)
        {
            handlers.Remove(name);
        }

        /// <summary>A client may only send to the host; the host to any connected client.</summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableFragmentedSequenced)
        {
            if (!manager.IsServer && clientId != NetworkManager.ServerClientId)
                throw new InvalidOperationException("A client can only send named messages to the host");
            if (manager.IsServer && !Contains(manager.ConnectedClientsIds, clientId))
                throw new InvalidOperationException("Client " + clientId + " is not connected");
            manager.MessageTransport.Send(clientId, messageName, messageStream.ToArray());
        }

        /// <summary>The host sends to every connected client, its own included.</summary>
        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableFragmentedSequenced)
        {
            if (!manager.IsServer) throw new InvalidOperationException("Only the host can send to all");
            byte[] payload = messageStream.ToArray();
            foreach (ulong id in manager.ConnectedClientsIds)
                manager.MessageTransport.Send(id, messageName, payload);
        }

        /// <summary>Runs the handler for an arrived message; one without a handler is dropped.</summary>
        internal void Receive(ulong senderClientId, string messageName, byte[] payload)
        {
            if (!handlers.TryGetValue(messageName, out var handler)) return;
            try
            {
                handler(senderClientId, new FastBufferReader(payload));
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        private static bool Contains(IReadOnlyList<ulong> ids, ulong id)
        {
            foreach (ulong x in ids)
                if (x == id) return true;
            return false;
        }
    }

    /// <summary>
    /// Bytes written for a message. Starts at the given size and grows up to maxSize; writing
    /// past that throws. A string is written as its length and its UTF-16 characters.
    /// </summary>
    public class FastBufferWriter : IDisposable
    {
        private byte[] buffer;
        private int length;
        private readonly int maxCapacity;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            if (size < 0) throw new ArgumentOutOfRangeException(nameof(size));
            buffer = new byte[size];
            maxCapacity = Math.Max(size, maxSize);
        }

        /// <summary>The bytes WriteValueSafe uses for the string.</summary>
        public static int GetWriteSize(string s) => sizeof(int) + (s ?? "").Length * sizeof(char);

        public void WriteValueSafe(string s)
        {
            if (buffer == null) throw new ObjectDisposedException(nameof(FastBufferWriter));
            if (s == null) throw new ArgumentNullException(nameof(s));
            Reserve(GetWriteSize(s));
            WriteInt(s.Length);
            foreach (char c in s)
            {
                buffer[length++] = (byte)c;
                buffer[length++] = (byte)(c >> 8);
            }
        }

        /// <summary>A copy of the bytes written so far.</summary>
        public byte[] ToArray()
        {
            if (buffer == null) throw new ObjectDisposedException(nameof(FastBufferWriter));
            var copy = new byte[length];
            Array.Copy(buffer, copy, length);
            return copy;
        }

        public void Dispose()
        {
            buffer = null;
        }

        private void WriteInt(int v)
        {
            for (int i = 0; i < 4; i++) buffer[length++] = (byte)(v >> (8 * i));
        }

        private void Reserve(int bytes)
        {
            int need = length + bytes;
            if (need > maxCapacity)
                throw new OverflowException("Writing " + bytes + " bytes goes past the buffer's maximum of " + maxCapacity);
            if (need <= buffer.Length) return;
            int size = Math.Min(maxCapacity, Math.Max(need, buffer.Length * 2));
            Array.Resize(ref buffer, size);
        }
    }

    /// <summary>
    /// Reads back what a FastBufferWriter wrote, in the same order.
    /// </summary>
    public class FastBufferReader
    {
        private readonly byte[] data;
        private int position;

        internal FastBufferReader(byte[] data)
        {
            this.data = data ?? Array.Empty<byte>();
        }

        public void ReadValueSafe(out string s)
        {
            int count = ReadInt();
            if (count < 0 || position + count * sizeof(char) > data.Length)
                throw new OverflowException("Reading past the end of the buffer");
            var chars = new char[count];
            for (int i = 0; i < count; i++)
            {
                chars[i] = (char)(data[position] | data[position + 1] << 8);
                position += 2;
            }
            s = new string(chars);
        }

        private int ReadInt()
        {
            if (position + 4 > data.Length) throw new OverflowException("Reading past the end of the buffer");
            int v = data[position] | data[position + 1] << 8 | data[position + 2] << 16 | data[position + 3] << 24;
            position += 4;
            return v;
        }
    }
}

namespace Unity.Collections
{
    /// <summary>How long a buffer's memory lives; the stand-in's buffers are managed either way.</summary>
    public enum Allocator
    {
        Temp,
    }
}
