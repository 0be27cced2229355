// Stand-in for Steamworks.NET's SteamAPI, Packsize, DllCheck and Callback<T>: an offline Steam that
// always starts, with the local user only. Results are queued and reach the Callback<T> handlers of
// their type on the next SteamAPI.RunCallbacks, as Steam's do on its pump.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    public static class SteamAPI
    {
        static readonly List<object> Pending = new();
        internal static readonly List<ICallback> Handlers = new();

        internal static bool IsRunning { get; private set; }

        /// <summary>Starts this process's Steam afresh: no lobbies, no rich presence, nothing queued.</summary>
        public static bool Init()
        {
            if (IsRunning) return true;
            OfflineSteam.Reset();
            Pending.Clear();
            IsRunning = true;
            return true;
        }

        /// <summary>Whether this process's Steam runs (Init has run, Shutdown has not).</summary>
        public static bool IsSteamRunning() => IsRunning;

        /// <summary>Delivers the results queued before this call; ones queued by the handlers wait for the next call.</summary>
        public static void RunCallbacks()
        {
            if (!IsRunning) return;
            object[] due = Pending.ToArray();
            Pending.Clear();
            foreach (object result in due)
                foreach (ICallback handler in Handlers.ToArray())
                    if (handler.ResultType == result.GetType())
                        try { handler.Dispatch(result); }
                        catch (Exception e) { UnityEngine.Debug.LogException(e); }
        }

        /// <summary>Ends this process's Steam: its lobbies, rich presence and queued results go with it.</summary>
        public static void Shutdown()
        {
            IsRunning = false;
            Pending.Clear();
            OfflineSteam.Reset();
        }

        internal static void Post<T>(T result) where T : struct
        {
            if (IsRunning) Pending.Add(result);
        }

        /// <summary>As Steamworks.NET does, a call before Init (or after Shutdown) throws.</summary>
        internal static void Check()
        {
            if (!IsRunning) throw new InvalidOperationException("Steamworks is not initialized.");
        }
    }

    /// <summary>The native library is the stand-in itself, so its pack size and version always match.</summary>
    public static class Packsize
    {
        public static bool Test() => true;
    }

    public static class DllCheck
    {
        public static bool Test() => true;
    }

    internal interface ICallback
    {
        Type ResultType { get; }
        void Dispatch(object result);
    }

    /// <summary>A handler for results of type T, registered from Create until Dispose.</summary>
    public sealed class Callback<T> : ICallback, IDisposable
    {
        public delegate void DispatchDelegate(T param);

        readonly DispatchDelegate _func;

        Callback(DispatchDelegate func) { _func = func; }

        public static Callback<T> Create(DispatchDelegate func)
        {
            var callback = new Callback<T>(func);
            SteamAPI.Handlers.Add(callback);
            return callback;
        }

        public void Dispose() => SteamAPI.Handlers.Remove(this);

        Type ICallback.ResultType => typeof(T);
        void ICallback.Dispatch(object result) => _func((T)result);
    }
}
