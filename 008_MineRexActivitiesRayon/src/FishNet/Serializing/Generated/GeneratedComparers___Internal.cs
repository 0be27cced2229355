/*
 * Unity calls InitializeOnce once at load through RuntimeInitializeOnLoadMethod, but its body is
 * empty, so no comparers are registered here.
 */
using FishNet.Object.Synchronizing.Internal;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using UnityEngine;

namespace FishNet.Serializing.Generated
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    public static class GeneratedComparers___Internal
    {
        //Is invoked on start to setup comparers.
        [RuntimeInitializeOnLoadMethod]
        private static void InitializeOnce()  { }
    }
}
