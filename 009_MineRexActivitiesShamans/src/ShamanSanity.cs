using System;
using System.Collections.Generic;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

namespace MineRex.Activities.Shamans
{
    // Each shaman's sanity in the activity, readable by everyone.
    public sealed class ShamanSanity : NetworkBehaviour
    {
        /// <summary>
        /// Written only by the server; clients read rounded bytes from it, so a client sees at most
        /// whole-number steps.
        /// </summary>
        public readonly SyncList<ShamanSanityEntry> _entries = new();

        // Full precision lives here, on the server: the SyncList is byte-quantised for bandwidth.
        private readonly Dictionary<int, float> _server = new();
        /// <summary>
        /// Scratch buffer reused by each pass so no list is allocated per frame.
        /// </summary>
        private readonly List<int> _keys = new();

        private ActivityRunner _runner;

        public override void Awake()
        {
            _runner = GetComponent<ActivityRunner>();
        }

        /// <summary>
        /// The server answers from full precision; a client falls back to the rounded shared copy,
        /// and an unknown id reads as full.
        /// </summary>
        public float Of(int clientId)
        {
            if (IsServerInitialized && _server.TryGetValue(clientId, out var value)) return value;

            foreach (var entry in _entries)
                if (entry.ClientId == clientId) return entry.Value;

            return ShamanSanityRules.Full;
        }

        // The local shaman's own sanity.
        public float Local => _runner != null ? Of(_runner.LocalClientId) : ShamanSanityRules.Full;


        // Every round is played at full sanity.
        [Server]
        public void ServerReset(IReadOnlyList<int> participants)
        {
            // Anyone not in the new participant list loses their entry, so leavers never carry
            // over into the next round.
            _server.Clear();
            foreach (var clientId in participants)
                _server[clientId] = ShamanSanityRules.Full;

            Publish();
        }

        // Sanity drains over time for every shaman the predicate places in the location.
        [Server]
        public void ServerDrain(float deltaTime, float perMinute, Func<int, bool> inLocation)
        {
            // The keys are copied first because writing to the dictionary while enumerating it
            // would throw.
            _keys.Clear();
            _keys.AddRange(_server.Keys);

            // Only shamans the predicate accepts lose sanity; the rest keep their value.
            foreach (var clientId in _keys)
                if (inLocation(clientId))
                    _server[clientId] = ShamanSanityRules.Drain(_server[clientId], deltaTime, perMinute);

            Publish();
        }

        // A fright at a point: everyone near it loses sanity.
        [Server]
        public void ServerScare(Vector3 position, float radius, float loss, Func<int, Vector3?> positionOf)
        {
            // Copied for the same reason as in the drain: the loop writes back into the
            // dictionary.
            _keys.Clear();
            _keys.AddRange(_server.Keys);

            foreach (var clientId in _keys)
            {
                var point = positionOf(clientId);
                // A null position means the shaman has no point in the world, so they take no
                // fright at all.
                if (point != null)
                    _server[clientId] = ShamanSanityRules.Scare(_server[clientId],
                        Vector3.Distance(point.Value, position), radius, loss);
            }

            Publish();
        }

        // Delivered tea restores the shaman it was brought to.
        [Server]
        public void ServerGain(int clientId, float amount)
        {
            // Tea for a client not in the round is ignored rather than adding a new entry.
            if (_server.TryGetValue(clientId, out var value))
            {
                _server[clientId] = ShamanSanityRules.Tea(value, amount);
                Publish();
            }
        }

        // Shamans at zero sanity, ready to be hunted.
        [Server]
        public void ServerHunted(List<int> result)
        {
            // The caller's list is cleared and refilled, so one buffer can be reused each call.
            result.Clear();
            foreach (var kvp in _server)
                if (ShamanSanityRules.IsHunted(kvp.Value)) result.Add(kvp.Key);
        }

        // A left player carries no sanity across rounds.
        [Server]
        public void ServerForget(int clientId)
        {
            // Only a real removal republishes; forgetting an unknown id sends nothing.
            if (_server.Remove(clientId)) Publish();
        }

        private void Publish()
        {
            // Republishing an unchanged set every frame would flood the network for nothing.
            var dirty = _entries.Count != _server.Count;

            // Any entry whose id vanished or whose rounded value changed marks the list dirty; the
            // count check alone misses a swap of ids.
            if (!dirty)
                foreach (var entry in _entries)
                    if (!_server.TryGetValue(entry.ClientId, out var value) || entry.Value != Rounded(value))
                    {
                        dirty = true;
                        break;
                    }

            if (!dirty) return;

            // The whole list is rebuilt instead of patched, which keeps entries in the same order
            // as the dictionary.
            _entries.Clear();
            foreach (var kvp in _server)
                _entries.Add(new ShamanSanityEntry { ClientId = kvp.Key, Value = Rounded(kvp.Value) });
        }

        // Rounds UP: a shaman just above zero never shows as zero.
        private static byte Rounded(float value)
        {
            // For example 0.2 shows as 1 and 99.1 shows as 100; only a true zero shows as 0.
            return (byte)Mathf.Clamp(Mathf.CeilToInt(value), 0, 100);
        }
    }
}
