// Stand-in for Unity Netcode: network objects, network behaviours and object references.
using System;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>
    /// Makes a GameObject known to the session. Spawn (host only) gives it the next network id
    /// and lists it in SpawnManager.SpawnedObjects; Despawn takes it out again.
    /// </summary>
    public class NetworkObject : MonoBehaviour
    {
        private ulong networkObjectId;
        private ulong ownerClientId;
        private NetworkManager spawnedBy;

        public ulong NetworkObjectId => networkObjectId;
        /// <summary>Listed under its id by the manager that spawned it (so an Instantiate copy of a spawned object is not).</summary>
        public bool IsSpawned => spawnedBy != null && spawnedBy.SpawnManager.SpawnedObjects.TryGetValue(networkObjectId, out var listed) && listed == this;
        public ulong OwnerClientId => ownerClientId;

        /// <summary>Spawns the object for everyone, owned by the host.</summary>
        public void Spawn(bool destroyWithScene = false)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening) throw new InvalidOperationException("No network session is running");
            if (!nm.IsServer) throw new InvalidOperationException("Only the host can spawn network objects");
            if (IsSpawned) throw new InvalidOperationException(name + " is already spawned");
            networkObjectId = nm.SpawnManager.NextNetworkObjectId();
            ownerClientId = NetworkManager.ServerClientId;
            spawnedBy = nm;
            nm.SpawnManager.SpawnedObjects[networkObjectId] = this;
            foreach (var nb in GetComponentsInChildren<NetworkBehaviour>(true))
                if (nb.NetworkObject == this) nb.OnNetworkSpawn();
        }

        /// <summary>Removes the object from the session, and destroys it unless destroy is false.</summary>
        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) throw new InvalidOperationException(name + " is not spawned");
            Unlist();
            if (destroy) Destroy(gameObject);
        }

        /// <summary>
        /// Puts the spawned object under another network object (or at the root for null).
        /// False when this object isn't spawned or the parent has no NetworkObject.
        /// </summary>
        public bool TrySetParent(Transform parent, bool worldPositionStays = true)
        {
            if (!IsSpawned) return false;
            if (parent != null && parent.GetComponent<NetworkObject>() == null) return false;
            transform.SetParent(parent, worldPositionStays);
            return true;
        }

        private void OnDestroy()
        {
            // Destroying a spawned object despawns it.
            if (IsSpawned) Unlist();
        }

        private void Unlist()
        {
            spawnedBy.SpawnManager.SpawnedObjects.Remove(networkObjectId);
            spawnedBy = null;
            foreach (var nb in GetComponentsInChildren<NetworkBehaviour>(true))
                if (nb.NetworkObject == this) nb.OnNetworkDespawn();
        }
    }

    /// <summary>
    /// A behaviour that belongs to the nearest NetworkObject on its GameObject or a parent.
    /// </summary>
    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>(true);
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : NetworkManager.ServerClientId;
        public bool IsOwner => IsSpawned && NetworkManager.Singleton != null && OwnerClientId == NetworkManager.Singleton.LocalClientId;
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;

        /// <summary>Called when its NetworkObject is spawned.</summary>
        public virtual void OnNetworkSpawn()
        {
        }

        /// <summary>Called when its NetworkObject is despawned.</summary>
        public virtual void OnNetworkDespawn()
        {
        }
    }

    /// <summary>
    /// Names a spawned network object by its id, so it can be passed in messages.
    /// </summary>
    public struct NetworkObjectReference
    {
        public ulong NetworkObjectId { get; }

        public NetworkObjectReference(NetworkObject networkObject)
        {
            if (networkObject == null) throw new ArgumentNullException(nameof(networkObject));
            if (!networkObject.IsSpawned) throw new ArgumentException(networkObject.name + " is not spawned", nameof(networkObject));
            NetworkObjectId = networkObject.NetworkObjectId;
        }

        /// <summary>Finds the spawned object again; false if it is gone.</summary>
        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            networkObject = null;
            var nm = networkManager ?? NetworkManager.Singleton;
            return nm != null && nm.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out networkObject) && networkObject != null;
        }

        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new NetworkObjectReference(networkObject);
    }
}
