/*
 * Registers array writers with FishNet's GenericWriter when Unity loads the runtime, so
 * serializing a Vector3[], float[], bool[], sbyte[] or byte[] calls the matching static method
 * here. Each method is an extension on Writer that passes the array to Writer.WriteArray for its
 * element type. The first four types mirror the reader registrations, so for those arrays the
 * layout on the wire is whatever WriteArray and ReadArrayAllocated agree on.
 */
using FishNet.Connection;
using FishNet.Serializing;
using FishNet.Serializing.Helping;
using FishNet.Transporting;
using GameKit.Dependencies.Utilities;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using UnityEngine;

namespace FishNet.Serializing.Generated
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    public static class GeneratedWriters___Internal
    {
        [RuntimeInitializeOnLoadMethod]
        private static void InitializeOnce()
        {
            // Each SetWrite call binds one closed array type to one method, and it has to run
            // before that type is written through GenericWriter.
            GenericWriter<Vector3[]>.SetWrite(new Action<Writer, Vector3[]>(GeneratedWriters___Internal.Write___UnityEngine_002EVector3ArrayFishNet_002ESerializing_002EWriter));
            GenericWriter<float[]>.SetWrite(new Action<Writer, float[]>(GeneratedWriters___Internal.Write___SystemSingleArrayFishNet_002ESerializing_002EWriter));
            GenericWriter<bool[]>.SetWrite(new Action<Writer, bool[]>(GeneratedWriters___Internal.Write___SystemBooleanArrayFishNet_002ESerializing_002EWriter));
            GenericWriter<sbyte[]>.SetWrite(new Action<Writer, sbyte[]>(GeneratedWriters___Internal.Write___SystemSByteArrayFishNet_002ESerializing_002EWriter));
            GenericWriter<byte[]>.SetWrite(new Action<Writer, byte[]>(GeneratedWriters___Internal.Write___SystemByteArrayFishNet_002ESerializing_002EWriter));
        }

        /// <summary>
        /// Because of the this modifier, the method can also be called directly on a Writer
        /// instance, as well as through the registered delegate.
        /// </summary>
        public static void Write___UnityEngine_002EVector3ArrayFishNet_002ESerializing_002EWriter(this Writer writer, Vector3[] value)
        {
            writer.WriteArray<Vector3>(value);
        }

        public static void Write___SystemSingleArrayFishNet_002ESerializing_002EWriter(this Writer writer, float[] value)
        {
            writer.WriteArray<float>(value);
        }

        public static void Write___SystemBooleanArrayFishNet_002ESerializing_002EWriter(this Writer writer, bool[] value)
        {
            writer.WriteArray<bool>(value);
        }

        public static void Write___SystemSByteArrayFishNet_002ESerializing_002EWriter(this Writer writer, sbyte[] value)
        {
            writer.WriteArray<sbyte>(value);
        }

        public static void Write___SystemByteArrayFishNet_002ESerializing_002EWriter(this Writer writer, byte[] value)
        {
            // byte[] goes through the same generic WriteArray path as the other element types
            // rather than through a separate byte-block writer.
            writer.WriteArray<byte>(value);
        }
    }
}
