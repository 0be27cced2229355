// Stand-in for FishNet.Connection.NetworkConnection: one client of a server. A client of this
// process (the host's own, or one joining another NetworkManager of this process) and the server
// share the one connection object; a simulated remote client (ServerManager.AddSimulatedClient)
// has no client side here. Empty (ClientId -1) stands for "no connection", e.g. no owner.
using System.Collections.Generic;
using FishNet.Managing;
using FishNet.Managing.Client;
using FishNet.Object;
using UnityEngine.SceneManagement;

namespace FishNet.Connection
{
    public sealed class NetworkConnection
    {
        internal static readonly NetworkConnection Empty = new(null, -1, string.Empty, null);

        private readonly string _address;
        internal readonly List<NetworkObject> Owned = new();

        internal NetworkConnection(NetworkManager manager, int clientId, string address, ClientManager client)
        {
            NetworkManager = manager;
            ClientId = clientId;
            _address = address;
            Client = client;
        }

        /// <summary>The client of this process on the other end; null for a simulated remote client.</summary>
        internal ClientManager Client { get; }

        public NetworkManager NetworkManager { get; }
        public int ClientId { get; }
        public bool IsValid => ClientId >= 0;
        public bool IsActive { get; internal set; }
        internal bool IsAuthenticated { get; set; }

        /// <summary>True for the host's own client: the server's NetworkManager is also its client's.</summary>
        public bool IsLocalClient => Client != null && Client.NetworkManager == NetworkManager;

        /// <summary>Scenes this connection is present in on the server.</summary>
        public HashSet<Scene> Scenes { get; } = new();

        /// <summary>Stand-in only: the target RPCs sent to this client that did not run in this process: on what, which, with what.</summary>
        public List<(object Behaviour, string Method, object[] Args)> TargetRpcs { get; } = new();

        /// <summary>The first object this connection owns, usually its player.</summary>
        public NetworkObject FirstObject => Owned.Count > 0 ? Owned[0] : null;

        public string GetAddress() => _address;

        /// <summary>Disconnects this client from the server (a kick).</summary>
        public void Disconnect(bool immediately)
        {
            if (IsActive) NetworkManager.ServerManager.Kick(this);
        }

        public override string ToString() => $"Id [{ClientId}] Address [{_address}]";
    }
}
