// Stand-in for the caller side of FishNet's generated RPC code (FishNet.Object.Delegating): who
// calls a [ServerRpc] and who a [TargetRpc] or [ObserversRpc(ExcludeOwner = true)] reaches. The
// code step (stubs/FishNet.CodeGen) makes every [ServerRpc] whose trailing NetworkConnection is
// left null start by asking Of(this). That is the client a test speaks for (SpeakFor, stand-in
// only, e.g. a simulated remote client), else this process's client of the object. A [TargetRpc]
// runs only when its target is this process's client of the object (Reaches); one sent to another
// client is noted on that connection with its arguments (NetworkConnection.TargetRpcs, stand-in
// only). An [ObserversRpc(ExcludeOwner = true)] does not run when the owner is this process's
// client. A [ServerRpc] sent during the OnGUI pass is held back (HeldBack) and runs once the pass
// is over, as FishNet's server runs it when it reads its messages.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FishNet.Connection;
using FishNet.Managing.Client;

namespace FishNet.Object.Delegating
{
    public static class RpcCaller
    {
        private static NetworkConnection _speaker;
        private static readonly List<(object Behaviour, string Method, object[] Args)> Held = new();

        static RpcCaller() => UnityEngine.Engine.GuiPassEnded += SendHeld;

        /// <summary>Stand-in only: until disposed, server RPCs called here come from <paramref name="client"/>.</summary>
        public static IDisposable SpeakFor(NetworkConnection client)
        {
            NetworkConnection previous = _speaker;
            _speaker = client;
            return new Scope(() => _speaker = previous);
        }

        /// <summary>The connection a server RPC on <paramref name="behaviour"/> comes from; null if there is none.</summary>
        public static NetworkConnection Of(object behaviour) => _speaker ?? LocalClient(behaviour);

        /// <summary>Whether a target RPC on <paramref name="behaviour"/> to <paramref name="target"/> runs here.</summary>
        public static bool Reaches(object behaviour, NetworkConnection target, string method, object[] args)
        {
            if (target != null && target == LocalClient(behaviour)) return true;
            target?.TargetRpcs.Add((behaviour, method, args));
            return false;
        }

        /// <summary>Whether a server RPC called now waits: one sent during the OnGUI pass reaches the server after it.</summary>
        public static bool HeldBack(object behaviour, string method, object[] args)
        {
            if (!UnityEngine.Engine.InGuiPass) return false;
            Held.Add((behaviour, method, args));
            return true;
        }

        /// <summary>The server runs the RPCs held back in the OnGUI pass, in the order they were sent.</summary>
        private static void SendHeld()
        {
            var sent = Held.ToArray();
            Held.Clear();
            foreach ((object behaviour, string method, object[] args) in sent)
            {
                if (behaviour is UnityEngine.Object live && live == null) continue;
                MethodInfo rpc = null;
                for (Type type = behaviour.GetType(); rpc == null; type = type.BaseType)
                    rpc = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == method && m.GetParameters().Length == args.Length);
                try { rpc.Invoke(behaviour, args); }
                catch (TargetInvocationException e) { UnityEngine.Debug.LogException(e.InnerException); }
            }
        }

        /// <summary>Whether <paramref name="behaviour"/>'s owner is this process's client.</summary>
        public static bool OwnerIsLocal(object behaviour)
            => behaviour is NetworkBehaviour owned && owned.Owner.IsValid && owned.Owner == LocalClient(behaviour);

        /// <summary>This process's client of the object's server, else this process's connected client, else null.</summary>
        private static NetworkConnection LocalClient(object behaviour)
        {
            NetworkObject nob = behaviour is NetworkBehaviour networkBehaviour ? networkBehaviour.NetworkObject : null;
            if (nob != null && nob.IsSpawned)
            {
                NetworkConnection viewer = nob.NetworkManager.ServerManager.LocalViewer;
                if (viewer != null) return viewer;
            }
            ClientManager client = InstanceFinder.ClientManager;
            return client != null && client.Started ? client.Connection : null;
        }

        private sealed class Scope : IDisposable
        {
            private Action _end;
            public Scope(Action end) { _end = end; }
            public void Dispose() { _end?.Invoke(); _end = null; }
        }
    }
}
