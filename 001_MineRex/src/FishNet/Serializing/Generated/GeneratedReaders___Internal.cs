/*
 * Installs deserializers into FishNet's GenericReader when Unity loads, so any later read of
 * ActivityState, ActivityStopReason or ScoreEntry goes through the methods below. Registration has
 * to happen before the first message carrying these types is read.
 */
using System.Runtime.InteropServices;
using FishNet.Serializing;
using FishNet.Serializing.Helping;
using UnityEngine;
using MineRex.Activities;

namespace FishNet.Serializing.Generated
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    public static class GeneratedReaders___Internal
    {
        [UnityEngine.RuntimeInitializeOnLoadMethod]
        private static void InitializeOnce()
        {
            GenericReader<ActivityState>.SetRead(ReadActivityState);
            GenericReader<ActivityStopReason>.SetRead(ReadActivityStopReason);
            GenericReader<ScoreEntry>.SetRead(ReadScoreEntry);
        }


        public static ActivityState ReadActivityState(FishNet.Serializing.Reader reader)
        {
            // Reads one raw byte and casts it to the byte-backed enum, mirroring
            // WriteActivityState.
            return (ActivityState)reader.ReadUInt8Unpacked();
        }

        public static ActivityStopReason ReadActivityStopReason(FishNet.Serializing.Reader reader)
        {
            return (ActivityStopReason)reader.ReadUInt8Unpacked();
        }

        public static ScoreEntry ReadScoreEntry(FishNet.Serializing.Reader reader)
        {
            // Fields are read in the order ClientId, Name, Score, Place, Left, which must match
            // WriteScoreEntry exactly; reordering either side shifts every later field.
            ScoreEntry scoreEntry = default(ScoreEntry);
            // ClientId
            scoreEntry.ClientId = reader.ReadInt32();
            // Name
            scoreEntry.Name = reader.ReadStringAllocated();
            // Score
            scoreEntry.Score = reader.ReadSingle();
            // Place
            scoreEntry.Place = reader.ReadInt32();
            // Left
            scoreEntry.Left = reader.ReadBoolean();

            return scoreEntry;
        }
    }
}
