// Stand-in for the networking library's game-side types (Unity.Netcode NetworkObject,
// NetworkBehaviour, NetworkObjectReference, NetworkSpawnManager): a spawned object gets the next
// id and is listed in SpawnedObjects until it is despawned; ownership and host/server answers come
// from the NetworkManager.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>
    /// Spawning here only numbers an object and lists it in this process, and no NetworkBehaviour
    /// callback such as OnNetworkSpawn, OnNetworkDespawn or the ownership ones ever runs, unlike
    /// the library, which calls them on the object's behaviours.
    /// </summary>
    public class NetworkSpawnManager
    {
        private readonly NetworkManager _owner;
        private ulong _nextId = 1;

        public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = new Dictionary<ulong, NetworkObject>();

        internal NetworkSpawnManager(NetworkManager owner)
        {
            _owner = owner;
        }

        internal void Spawn(NetworkObject networkObject, ulong ownerClientId)
        {
            if (networkObject.IsSpawned) throw new InvalidOperationException("Object is already spawned");
            networkObject.NetworkObjectId = _nextId++;
            networkObject.OwnerClientId = ownerClientId;
            networkObject.IsSpawned = true;
            networkObject.NetworkManagerOwner = _owner;
            SpawnedObjects[networkObject.NetworkObjectId] = networkObject;
        }

        internal void Despawn(NetworkObject networkObject)
        {
            SpawnedObjects.Remove(networkObject.NetworkObjectId);
            networkObject.IsSpawned = false;
        }
    }

    public sealed class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId { get; internal set; }
        public ulong OwnerClientId { get; internal set; }
        public bool IsSpawned { get; internal set; }
        internal NetworkManager NetworkManagerOwner;

        public NetworkManager NetworkManager => NetworkManagerOwner != null ? NetworkManagerOwner : NetworkManager.Singleton;
        public bool IsOwner => NetworkManager != null && OwnerClientId == NetworkManager.LocalClientId;

        private static NetworkManager Server()
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsListening) throw new NotServerException("NetworkManager is not listening, start a server or host before spawning objects");
            if (!manager.IsServer) throw new NotServerException("Only server can spawn NetworkObjects");
            return manager;
        }

        /// <summary>
        /// destroyWithScene is ignored in this stub, while the library uses it to decide whether
        /// unloading the scene destroys the object.
        /// </summary>
        public void Spawn(bool destroyWithScene = false)
        {
            Server().SpawnManager.Spawn(this, NetworkManager.ServerClientId);
        }

        public void SpawnWithOwnership(ulong clientId, bool destroyWithScene = false)
        {
            Server().SpawnManager.Spawn(this, clientId);
        }

        public void ChangeOwnership(ulong newOwnerClientId)
        {
            Server();
            if (!IsSpawned) throw new SpawnStateException("Object is not spawned");
            OwnerClientId = newOwnerClientId;
        }

        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) throw new SpawnStateException("Object is not spawned");
            Server().SpawnManager.Despawn(this);
            if (destroy) Destroy(gameObject);
        }

        private void OnDestroy()
        {
            if (IsSpawned && NetworkManager != null && NetworkManager.SpawnManager != null) NetworkManager.SpawnManager.Despawn(this);
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        private NetworkObject _networkObject;

        public NetworkObject NetworkObject
        {
            get
            {
                if (_networkObject == null) _networkObject = GetComponentInParent<NetworkObject>();
                return _networkObject;
            }
        }

        public NetworkManager NetworkManager => NetworkObject != null ? NetworkObject.NetworkManager : NetworkManager.Singleton;
        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public bool IsClient => NetworkManager != null && NetworkManager.IsClient;
        public bool IsHost => NetworkManager != null && NetworkManager.IsHost;
        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : NetworkManager.ServerClientId;
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
    }

    public struct NetworkObjectReference : IEquatable<NetworkObjectReference>
    {
        public ulong NetworkObjectId { get; set; }

        public NetworkObjectReference(NetworkObject networkObject)
        {
            if (networkObject == null) throw new ArgumentNullException(nameof(networkObject));
            if (!networkObject.IsSpawned) throw new ArgumentException("NetworkObjectReference can only be created from spawned NetworkObjects.");
            NetworkObjectId = networkObject.NetworkObjectId;
        }

        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            networkManager = networkManager != null ? networkManager : NetworkManager.Singleton;
            networkObject = null;
            return networkManager != null && networkManager.SpawnManager != null
                && networkManager.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out networkObject);
        }

        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new NetworkObjectReference(networkObject);

        public static implicit operator NetworkObject(NetworkObjectReference networkObjectRef) =>
            networkObjectRef.TryGet(out NetworkObject networkObject) ? networkObject : throw new InvalidOperationException("NetworkObject could not be resolved.");

        public bool Equals(NetworkObjectReference other) => NetworkObjectId == other.NetworkObjectId;
        public override bool Equals(object obj) => obj is NetworkObjectReference other && Equals(other);
        public override int GetHashCode() => NetworkObjectId.GetHashCode();
    }

    public class NotServerException : Exception
    {
        public NotServerException(string message) : base(message) { }
    }

    public class SpawnStateException : Exception
    {
        public SpawnStateException(string message) : base(message) { }
    }
}
