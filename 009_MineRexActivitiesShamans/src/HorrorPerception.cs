/*
 * Remembers where each numbered target was last seen or heard, with an expiry time, and picks the
 * most convincing live entry to pursue. Observe writes entries and TryTarget reads them against
 * the same clock, so both must get now from one time source. A sighting scores 2 and a sound
 * scores 1, and a sound cannot overwrite a live sighting of the same id. LastPosition follows the
 * latest accepted observation of any id.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MineRex.Activities.Shamans
{
    public sealed class HorrorPerception
    {
        private struct Observation
        {
            public Vector3 Position;
            public float Until;
            public float Score;
        }

        public bool HasObservation { get; private set; }
        public Vector3 LastPosition { get; private set; }

        private readonly Dictionary<int, Observation> _memory = new Dictionary<int, Observation>();

        public void Clear()
        {
            _memory.Clear();
            HasObservation = false;
        }

        public void Observe(int id, Vector3 position, float now, float lifetime, bool seen)
        {
            if (lifetime <= 0f)
            {
                return;
            }

            // A sound report is dropped while a sighting of the same id is still live, so the
            // stronger position is kept until it expires.
            if (!seen && _memory.TryGetValue(id, out var existing) && existing.Until > now && existing.Score > 1f)
            {
                return;
            }

            _memory[id] = new Observation { Position = position, Until = now + lifetime, Score = seen ? 2f : 1f };
            HasObservation = true;
            LastPosition = position;
        }

        public bool TryTarget(Vector3 from, float now, out int id, out Vector3 position)
        {
            id = -1;
            position = default(Vector3);
            var evidence = float.NegativeInfinity;
            foreach (var entry in _memory)
            {
                var observation = entry.Value;
                if (observation.Until <= now)
                {
                    continue;
                }

                // Score dominates distance. A sighting 80 away scores 200-80=120 and a sound 10
                // away scores 100-10=90, so the sighting wins. Expired entries are skipped but
                // stay in the dictionary until Clear.
                var score = observation.Score * 100f - (observation.Position - from).magnitude;
                if (score > evidence)
                {
                    evidence = score;
                    id = entry.Key;
                    position = observation.Position;
                }
            }

            // id stays -1 when no entry is live, so false means there is no target.
            return id >= 0;
        }
    }
}
