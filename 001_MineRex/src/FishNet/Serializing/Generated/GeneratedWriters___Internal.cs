/*
 * Installs serializers into FishNet's GenericWriter when Unity loads, pairing with the readers:
 * each enum goes out as one unpacked byte, and ScoreEntry goes out as its five fields in a fixed
 * order.
 */
using System.Runtime.InteropServices;
using FishNet.Serializing;
using FishNet.Serializing.Helping;
using UnityEngine;
using MineRex.Activities;

namespace FishNet.Serializing.Generated
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    public static class GeneratedWriters___Internal
    {
        [UnityEngine.RuntimeInitializeOnLoadMethod]
        private static void InitializeOnce()
        {
            GenericWriter<ActivityState>.SetWrite(WriteActivityState);
            GenericWriter<ActivityStopReason>.SetWrite(WriteActivityStopReason);
            GenericWriter<ScoreEntry>.SetWrite(WriteScoreEntry);
        }

        public static void WriteActivityState(this FishNet.Serializing.Writer writer, ActivityState value)
        {
            // The cast is lossless because both enums are declared with a byte underlying type.
            writer.WriteUInt8Unpacked((byte)value);
        }

        public static void WriteActivityStopReason(this FishNet.Serializing.Writer writer, ActivityStopReason value)
        {
            writer.WriteUInt8Unpacked((byte)value);
        }

        /// <summary>
        /// Writes ClientId, Name, Score, Place, Left in the order ReadScoreEntry consumes them, so
        /// adding a field means changing both methods together.
        /// </summary>
        public static void WriteScoreEntry(this FishNet.Serializing.Writer writer, ScoreEntry value)
        {
            // ClientId
            writer.WriteInt32(value.ClientId);
            // Name
            writer.WriteString(value.Name);
            // Score
            writer.WriteSingle(value.Score);
            // Place
            writer.WriteInt32(value.Place);
            // Left
            writer.WriteBoolean(value.Left);
        }
    }
}
