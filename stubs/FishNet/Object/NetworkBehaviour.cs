// Stand-in for FishNet.Object.NetworkBehaviour and the RPC attributes: a MonoBehaviour on a
// NetworkObject (its own or a parent's) that reads the object's network state and gets its
// callbacks. Awake is public virtual, as game scripts override it. RPC attributes only mark
// methods: a call runs the method's body here, as a host runs it; the code step
// (stubs/FishNet.CodeGen) fills a [ServerRpc]'s trailing NetworkConnection left null with the
// caller (RpcCaller.Of), which the generated RPC code does in FishNet, runs a [TargetRpc] only
// for this process's client and skips an [ObserversRpc(ExcludeOwner = true)] when that client owns
// the object.
using System;
using FishNet.Connection;
using FishNet.Managing.Client;
using FishNet.Managing.Logging;
using FishNet.Managing.Server;
using FishNet.Managing.Timing;
using UnityEngine;

namespace FishNet.Object
{
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        [NonSerialized] private NetworkObject _networkObject;

        public NetworkObject NetworkObject
        {
            get
            {
                if (_networkObject == null) _networkObject = GetComponentInParent<NetworkObject>(true);
                return _networkObject;
            }
        }

        public virtual void Awake() { }

        public FishNet.Managing.NetworkManager NetworkManager
        {
            get
            {
                NetworkObject nob = NetworkObject;
                return nob != null ? nob.NetworkManager : InstanceFinder.NetworkManager;
            }
        }

        public ServerManager ServerManager => NetworkManager != null ? NetworkManager.ServerManager : null;
        public ClientManager ClientManager => NetworkManager != null ? NetworkManager.ClientManager : null;
        public TimeManager TimeManager => NetworkManager != null ? NetworkManager.TimeManager : null;
        public FishNet.Managing.Scened.SceneManager SceneManager => NetworkManager != null ? NetworkManager.SceneManager : null;

        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public bool IsServerInitialized => NetworkObject != null && NetworkObject.IsServerInitialized;
        public bool IsClientInitialized => NetworkObject != null && NetworkObject.IsClientInitialized;
        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
        public NetworkConnection Owner => NetworkObject != null ? NetworkObject.Owner : NetworkConnection.Empty;
        public int OwnerId => Owner.ClientId;

        public void GiveOwnership(NetworkConnection newOwner) => NetworkObject.GiveOwnership(newOwner);
        public void RemoveOwnership() => NetworkObject.RemoveOwnership();

        public virtual void OnStartNetwork() { }
        public virtual void OnStopNetwork() { }
        public virtual void OnStartServer() { }
        public virtual void OnStopServer() { }
        public virtual void OnStartClient() { }
        public virtual void OnStopClient() { }
        public virtual void OnOwnershipServer(NetworkConnection prevOwner) { }
        public virtual void OnOwnershipClient(NetworkConnection prevOwner) { }
    }

    /// <summary>Marks a method clients call on the server; RequireOwnership (default true) means only the owner may.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ServerRpcAttribute : Attribute
    {
        public bool RequireOwnership { get; set; } = true;
    }

    /// <summary>Marks a method the server runs on every observing client.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ObserversRpcAttribute : Attribute
    {
        public bool ExcludeOwner { get; set; }
        public bool BufferLast { get; set; }
    }

    /// <summary>Marks a method the server runs on one client, named by its first parameter.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class TargetRpcAttribute : Attribute
    {
    }

    /// <summary>Marks a method meant to run on the server only.</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
    public sealed class ServerAttribute : Attribute
    {
        public LoggingType Logging { get; set; } = LoggingType.Warning;
    }
}
