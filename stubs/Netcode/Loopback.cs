// Stand-in for Unity Netcode's socket transport: named messages and the client list between two processes on 127.0.0.1.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>
    /// Named messages over TCP on 127.0.0.1 only, on the port given. The host listens and gives each
    /// client that connects the next client id; the client connects. A frame is the message name and
    /// its payload; the name "" carries the client list (the receiver's own id, then every id).
    /// </summary>
    public class LoopbackTransport : INetworkMessageTransport
    {
        private const string ClientList = "";

        private readonly NetworkManager manager;
        private readonly TcpListener listener;
        private readonly Dictionary<ulong, BinaryWriter> peers = new Dictionary<ulong, BinaryWriter>();
        private readonly ConcurrentQueue<(ulong sender, string name, byte[] payload)> inbox = new ConcurrentQueue<(ulong, string, byte[])>();
        private readonly Queue<(ulong sender, string name, byte[] payload)> own = new Queue<(ulong, string, byte[])>();
        private ulong nextClientId = 1;

        private LoopbackTransport(NetworkManager manager, TcpListener listener)
        {
            this.manager = manager;
            this.listener = listener;
        }

        /// <summary>The host's side: listens on 127.0.0.1:port; clients are taken in as frames poll.</summary>
        public static LoopbackTransport Listen(NetworkManager manager, int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            return new LoopbackTransport(manager, listener);
        }

        /// <summary>A client's side: connects to 127.0.0.1:port (waiting up to the timeout for the host to
        /// listen) and takes its client id and the client list from the host's first frame.</summary>
        public static LoopbackTransport Join(NetworkManager manager, int port, float timeoutSeconds = 20f)
        {
            var until = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            var tcp = new TcpClient();
            while (true)
            {
                try
                {
                    tcp.Connect(IPAddress.Loopback, port);
                    break;
                }
                catch (SocketException) when (DateTime.UtcNow < until)
                {
                    tcp.Dispose();
                    tcp = new TcpClient();
                    Thread.Sleep(200);
                }
            }
            tcp.NoDelay = true;
            var stream = tcp.GetStream();
            stream.ReadTimeout = (int)(timeoutSeconds * 1000);
            var reader = new BinaryReader(stream);
            var t = new LoopbackTransport(manager, null);
            var first = Read(reader);
            if (first.name != ClientList) throw new IOException("The host did not send the client list first");
            t.TakeClientList(first.payload);
            stream.ReadTimeout = Timeout.Infinite;
            t.peers[NetworkManager.ServerClientId] = new BinaryWriter(stream);
            t.StartReading(NetworkManager.ServerClientId, reader);
            return t;
        }

        public void Send(ulong targetClientId, string messageName, byte[] payload)
        {
            if (targetClientId == manager.LocalClientId)
            {
                own.Enqueue((targetClientId, messageName, payload));
                return;
            }
            // A client only has the host to write to; the host writes to the client's own socket.
            ulong via = listener != null ? targetClientId : NetworkManager.ServerClientId;
            if (!peers.TryGetValue(via, out var w)) throw new InvalidOperationException("Client " + targetClientId + " is not connected");
            Write(w, messageName, payload);
        }

        public void Poll(Action<ulong, string, byte[]> deliver)
        {
            while (listener != null && listener.Pending()) TakeIn(listener.AcceptTcpClient());
            while (inbox.TryDequeue(out var m))
            {
                if (m.payload == null) Lost(m.sender);
                else if (m.name == ClientList && listener == null) TakeClientList(m.payload);
                else deliver(m.sender, m.name, m.payload);
            }
            for (int n = own.Count; n > 0; n--)
            {
                var m = own.Dequeue();
                deliver(m.sender, m.name, m.payload);
            }
        }

        private void TakeIn(TcpClient tcp)
        {
            tcp.NoDelay = true;
            ulong id = nextClientId++;
            peers[id] = new BinaryWriter(tcp.GetStream());
            StartReading(id, new BinaryReader(tcp.GetStream()));
            Debug.Log("Client " + id + " connected");
            SendClientList();
        }

        private void Lost(ulong id)
        {
            if (!peers.Remove(id)) return;
            if (listener == null)
            {
                Debug.Log("Lost the connection to the host");
                manager.SetConnectedClients(manager.LocalClientId, new[] { manager.LocalClientId });
                return;
            }
            Debug.Log("Client " + id + " disconnected");
            SendClientList();
        }

        /// <summary>The host tells every client who is connected, each with its own id first.</summary>
        private void SendClientList()
        {
            var ids = new List<ulong> { NetworkManager.ServerClientId };
            ids.AddRange(peers.Keys);
            manager.SetConnectedClients(NetworkManager.ServerClientId, ids);
            foreach (var p in peers)
            {
                var bytes = new List<byte>(BitConverter.GetBytes(p.Key));
                foreach (ulong id in ids) bytes.AddRange(BitConverter.GetBytes(id));
                Write(p.Value, ClientList, bytes.ToArray());
            }
        }

        private void TakeClientList(byte[] payload)
        {
            var ids = new List<ulong>();
            for (int i = 8; i + 8 <= payload.Length; i += 8) ids.Add(BitConverter.ToUInt64(payload, i));
            manager.SetConnectedClients(BitConverter.ToUInt64(payload, 0), ids);
        }

        /// <summary>Reads a peer's frames on a thread of its own into the inbox; a closed socket queues a null payload.</summary>
        private void StartReading(ulong id, BinaryReader reader)
        {
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var m = Read(reader);
                        inbox.Enqueue((id, m.name, m.payload));
                    }
                }
                catch (Exception)
                {
                    inbox.Enqueue((id, null, null));
                }
            }) { IsBackground = true }.Start();
        }

        private static void Write(BinaryWriter w, string name, byte[] payload)
        {
            try
            {
                w.Write(name);
                w.Write(payload.Length);
                w.Write(payload);
                w.Flush();
            }
            catch (IOException)
            {
                // The peer is gone; its reader reports it.
            }
        }

        private static (string name, byte[] payload) Read(BinaryReader r)
        {
            string name = r.ReadString();
            int length = r.ReadInt32();
            byte[] payload = r.ReadBytes(length);
            if (payload.Length != length) throw new EndOfStreamException();
            return (name, payload);
        }
    }
}
