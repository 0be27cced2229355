using System;
using System.Collections.Generic;

namespace MineRex.Activities.Naadym
{
    /// <summary>
    /// The khoomei chart: a deterministic note pattern derived from a shared
    /// seed, so the server and every client can reconstruct the exact same
    /// sequence without the note data ever having to sync over the network.
    ///
    /// Tempo rises linearly from the start tempo to the end tempo, and the
    /// off-beat share of the pattern grows with it — the phrase opens slowly
    /// and thickens.
    /// </summary>
    public static class KhoomeiChart
    {
        public const int Lanes = 3;

        public readonly struct Note
        {
            /// <summary>Seconds after the song starts, lead-in included.</summary>
            public float Time { get; }
            public int Lane { get; }

            public Note(float time, int lane)
            {
                Time = time;
                Lane = lane;
            }
        }

        /// <summary>
        /// Builds the chart. The leading <paramref name="leadIn"/> seconds are
        /// empty so the player can read the chart before the first note
        /// arrives at the hit line.
        /// </summary>
        public static List<Note> Generate(
            int seed, float seconds, float startBpm, float endBpm, float leadIn)
        {
            var notes = new List<Note>();
            var random = new Random(seed);

            var time = leadIn;
            var lane = random.Next(Lanes);

            // Notes are appended in rising time order; the early breaks in ServerPressRpc and
            // KhoomeiHud.RefreshView depend on that order.
            while (time < seconds)
            {
                notes.Add(new Note(time, lane));

                // Progress through the song, 0..1, drives both tempo and how
                // often the rhythm leaves the grid.
                var t = time / seconds;
                // Example: with 70 to 110 BPM, halfway through the song (t = 0.5) the tempo is 90
                // BPM, giving a 0.667 s interval, or 0.333 s on an off-beat.
                var bpm = startBpm + (endBpm - startBpm) * t;
                var interval = 60f / bpm;

                // Off-beats become more likely as the song goes on.
                bool offbeat = random.NextDouble() < 0.15 + 0.25 * t;
                time += offbeat ? interval * 0.5f : interval;

                // Move to a neighbouring lane or stay put.
                lane = (lane + random.Next(-1, 2) + Lanes) % Lanes;
            }

            return notes;
        }
    }
}
