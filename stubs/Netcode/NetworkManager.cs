// Stand-in for Unity Netcode: the network manager, its spawn manager and its list of network prefabs.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>
    /// The session: whether this peer hosts or is a client, who is connected, what is spawned,
    /// and the named-message channel. Named messages travel through MessageTransport, which is
    /// polled once a frame in Update.
    /// </summary>
    public class NetworkManager : MonoBehaviour
    {
        /// <summary>The host's client id.</summary>
        public const ulong ServerClientId = 0;

        public static NetworkManager Singleton { get; private set; }

        [NonSerialized] private readonly List<ulong> connectedClientsIds = new List<ulong>();

        public NetworkConfig NetworkConfig = new NetworkConfig();

        public bool IsServer { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }
        /// <summary>Every connected client, the host's own client included; a client has the host's list.</summary>
        public IReadOnlyList<ulong> ConnectedClientsIds => connectedClientsIds;
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();
        /// <summary>Exists while a session runs.</summary>
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        /// <summary>The wire under named messages; StartHost uses the in-process one if none is set.</summary>
        public INetworkMessageTransport MessageTransport { get; set; }

        private void Awake()
        {
            Singleton = this;
        }

        private void OnDestroy()
        {
            if (Singleton == this) Singleton = null;
        }

        private void Update()
        {
            MessageTransport?.Poll((sender, name, payload) => CustomMessagingManager?.Receive(sender, name, payload));
        }

        /// <summary>Starts a session as server and its own client (id 0).</summary>
        public bool StartHost()
        {
            if (IsListening) return false;
            IsServer = IsHost = IsClient = IsListening = true;
            LocalClientId = ServerClientId;
            connectedClientsIds.Clear();
            connectedClientsIds.Add(LocalClientId);
            MessageTransport ??= new LocalMessageTransport(this);
            CustomMessagingManager = new CustomMessagingManager(this);
            return true;
        }

        /// <summary>Joins a session hosted elsewhere through MessageTransport, which sets this client's id and the client list.</summary>
        public bool StartClient()
        {
            if (IsListening || MessageTransport == null) return false;
            IsClient = IsListening = true;
            IsServer = IsHost = false;
            CustomMessagingManager = new CustomMessagingManager(this);
            return true;
        }

        /// <summary>The transport's word on who is connected, and this peer's own id.</summary>
        internal void SetConnectedClients(ulong localClientId, IEnumerable<ulong> ids)
        {
            LocalClientId = localClientId;
            connectedClientsIds.Clear();
            connectedClientsIds.AddRange(ids);
        }

        /// <summary>Ends the session: everything spawned is despawned and nobody is connected.</summary>
        public void Shutdown()
        {
            foreach (var no in new List<NetworkObject>(SpawnManager.SpawnedObjects.Values))
                if (no != null) no.Despawn(false);
            SpawnManager.SpawnedObjects.Clear();
            connectedClientsIds.Clear();
            CustomMessagingManager = null;
            IsServer = IsHost = IsClient = IsListening = false;
        }

        /// <summary>Adds a prefab that can be spawned over the network; it needs a NetworkObject.</summary>
        public void AddNetworkPrefab(GameObject prefab)
        {
            if (prefab == null) throw new ArgumentNullException(nameof(prefab));
            if (prefab.GetComponent<NetworkObject>() == null)
                throw new ArgumentException(prefab.name + " has no NetworkObject", nameof(prefab));
            if (NetworkConfig.Prefabs.Contains(prefab)) return;
            NetworkConfig.Prefabs.Prefabs.Add(new NetworkPrefab { Prefab = prefab });
        }
    }

    /// <summary>The objects spawned in this session, by network id.</summary>
    public class NetworkSpawnManager
    {
        private ulong nextId = 1;

        public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = new Dictionary<ulong, NetworkObject>();

        internal ulong NextNetworkObjectId() => nextId++;
    }

    /// <summary>The manager's settings; only its prefab list is used here.</summary>
    [Serializable]
    public class NetworkConfig
    {
        public NetworkPrefabCollection Prefabs = new NetworkPrefabCollection();
    }

    /// <summary>The prefabs that can be spawned: listed one by one and in list assets.</summary>
    [Serializable]
    public class NetworkPrefabCollection
    {
        public List<NetworkPrefab> Prefabs = new List<NetworkPrefab>();
        public List<NetworkPrefabsList> NetworkPrefabsLists = new List<NetworkPrefabsList>();

        public bool Contains(GameObject prefab)
        {
            foreach (var p in Prefabs)
                if (p?.Prefab == prefab) return true;
            foreach (var list in NetworkPrefabsLists)
                if (list?.PrefabList != null)
                    foreach (var p in list.PrefabList)
                        if (p?.Prefab == prefab) return true;
            return false;
        }
    }

    /// <summary>One spawnable prefab.</summary>
    [Serializable]
    public class NetworkPrefab
    {
        public GameObject Prefab;
    }

    /// <summary>An asset listing spawnable prefabs.</summary>
    public class NetworkPrefabsList : ScriptableObject
    {
        public List<NetworkPrefab> PrefabList = new List<NetworkPrefab>();
    }
}
