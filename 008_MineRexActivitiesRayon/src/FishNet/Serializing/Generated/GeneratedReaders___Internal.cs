/*
 * Registers array readers with FishNet's GenericReader when Unity loads the runtime, so
 * deserializing a Vector3[], float[], bool[] or sbyte[] goes through the matching static method
 * here. Each of those methods hands the work to Reader.ReadArrayAllocated for its element type, so
 * the element decoding comes from the Reader's handler for that element.
 */
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Serializing;
using FishNet.Serializing.Helping;
using FishNet.Transporting;
using FishNet.Managing.Logging;
using GameKit.Dependencies.Utilities;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using UnityEngine;

namespace FishNet.Serializing.Generated
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    public static class GeneratedReaders___Internal
    {
        [RuntimeInitializeOnLoadMethod]
        private static void InitializeOnce()
        {
            // These registrations have to run before any of these array types is read through
            // GenericReader; the RuntimeInitializeOnLoadMethod attribute makes Unity call this
            // method at startup.
            GenericReader<Vector3[]>.SetRead(new Func<Reader, Vector3[]>(GeneratedReaders___Internal.Read___UnityEngine_002EVector3ArrayFishNet_002ESerializing_002EReader));
            GenericReader<float[]>.SetRead(new Func<Reader, float[]>(GeneratedReaders___Internal.Read___SystemSingleArrayFishNet_002ESerializing_002EReader));
            GenericReader<bool[]>.SetRead(new Func<Reader, bool[]>(GeneratedReaders___Internal.Read___SystemBooleanArrayFishNet_002ESerializing_002EReader));
            GenericReader<sbyte[]>.SetRead(new Func<Reader, sbyte[]>(GeneratedReaders___Internal.Read___SystemSByteArrayFishNet_002ESerializing_002EReader));
        }

        public static Vector3[] Read___UnityEngine_002EVector3ArrayFishNet_002ESerializing_002EReader(Reader reader)
        {
            // Vector3 elements are decoded by whatever reader the Reader already has for Vector3;
            // nothing here adds to that.
            return reader.ReadArrayAllocated<Vector3>();
        }

        public static float[] Read___SystemSingleArrayFishNet_002ESerializing_002EReader(Reader reader)
        {
            return reader.ReadArrayAllocated<float>();
        }

        public static bool[] Read___SystemBooleanArrayFishNet_002ESerializing_002EReader(Reader reader)
        {
            return reader.ReadArrayAllocated<bool>();
        }

        public static sbyte[] Read___SystemSByteArrayFishNet_002ESerializing_002EReader(Reader reader)
        {
            return reader.ReadArrayAllocated<sbyte>();
        }
    }
}
