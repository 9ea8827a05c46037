// Stand-in for the networking library's NetworkManager (Unity.Netcode): one process is the lobby's
// host and its own client 0. StartHost sets it listening as host; the stand-in calls AddClient and
// RemoveClient make other players' client ids connected or gone.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkDelivery
    {
        Unreliable,
        UnreliableSequenced,
        Reliable,
        ReliableSequenced,
        ReliableFragmentedSequenced,
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        public static NetworkManager Singleton { get; private set; }

        private readonly List<ulong> _connectedClientsIds = new List<ulong>();

        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost => IsServer && IsClient;
        public bool IsListening { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => _connectedClientsIds;
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; private set; }

        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        private void Awake()
        {
            Singleton = this;
        }

        private void OnDestroy()
        {
            if (Singleton == this) Singleton = null;
        }

        // Listens as the host: server and client 0 at once, with messaging and spawning ready.
        public bool StartHost()
        {
            if (IsListening) return false;
            Singleton = this;
            CustomMessagingManager = new CustomMessagingManager(this);
            SpawnManager = new NetworkSpawnManager(this);
            IsServer = true;
            IsClient = true;
            IsListening = true;
            IsConnectedClient = true;
            LocalClientId = ServerClientId;
            AddClient(ServerClientId);
            return true;
        }

        // Stand-in: another player's client joins the lobby.
        public void AddClient(ulong clientId)
        {
            if (_connectedClientsIds.Contains(clientId)) return;
            _connectedClientsIds.Add(clientId);
            OnClientConnectedCallback?.Invoke(clientId);
        }

        // Stand-in: a player's client leaves the lobby.
        public void RemoveClient(ulong clientId)
        {
            if (!_connectedClientsIds.Remove(clientId)) return;
            OnClientDisconnectCallback?.Invoke(clientId);
        }
    }
}
