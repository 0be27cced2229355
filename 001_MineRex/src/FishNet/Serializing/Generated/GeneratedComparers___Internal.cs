/*
 * Registers a Unity load-time hook that runs once at startup; its body is empty, so it installs no
 * comparers.
 */
using System.Runtime.InteropServices;
using FishNet.Broadcast;
using FishNet.Serializing;
using FishNet.Serializing.Helping;
using UnityEngine;
using MineRex.Activities;

namespace FishNet.Serializing.Generated
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    public static class GeneratedComparers___Internal
    {
        [UnityEngine.RuntimeInitializeOnLoadMethod]
        private static void InitializeOnce()
        {
        }
    }
}
