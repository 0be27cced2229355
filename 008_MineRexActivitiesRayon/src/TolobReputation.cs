using System.Collections.Generic;
using UnityEngine;

namespace MineRex.Activities.Rayon
{
    /// <summary>
    /// Репутация игрока у конкретного толоба, растёт и падает от событий.
    /// От неё сдвигаются шанс согласиться прокатить, шанс отказа превратиться в толчок
    /// и интервал, с которым толоб лезет в следующий раз.
    /// </summary>
    public sealed class TolobReputation
    {
        private readonly TolobReputationTable _table;
        private readonly Dictionary<int, float> _values = new Dictionary<int, float>();

        public TolobReputation(TolobReputationTable table)
        {
            _table = table;
        }

        /// <summary>
        /// Unknown clients read as 0, the neutral value.
        /// </summary>
        public float Get(int clientId) => _values.TryGetValue(clientId, out var value) ? value : 0f;

        public int Shown(int clientId) => Mathf.RoundToInt(Get(clientId));

        public void Add(int clientId, float delta)
        {
            var limit = _table.MaxAbsolute;
            // Value stays within ±MaxAbsolute; e.g. limit 5, value 4, delta +2 gives 5.
            _values[clientId] = Mathf.Clamp(Get(clientId) + delta, -limit, limit);
        }

        /// <summary>
        /// Игрок вышел: его id может взять другой человек, и старая репутация не должна ему достаться.
        /// </summary>
        public void Remove(int clientId) => _values.Remove(clientId);

        public void Tick(float deltaTime)
        {
            if (_values.Count == 0 || _table.DecayPerMinute <= 0f)
                return;
            // Decay per second from per minute; e.g. 0.4/min over 30 s moves 0.2 toward zero.
            var step = _table.DecayPerMinute / 60f * deltaTime;
            // Keys are copied because entries are removed or set inside the loop.
            var clients = new List<int>(_values.Keys);
            foreach (var clientId in clients)
            {
                var value = Mathf.MoveTowards(_values[clientId], 0f, step);
                // Values reaching zero are dropped, keeping the map to non-neutral clients.
                if (Mathf.Approximately(value, 0f))
                    _values.Remove(clientId);
                else
                    _values[clientId] = value;
            }
        }

        public static float AgreeChance(float baseChance, float reputation, TolobReputationTable table) =>
            Mathf.Clamp01(baseChance + reputation * table.ChancePerPoint);

        /// <summary>
        /// Good reputation lowers the shove chance by the same step it raises agreement.
        /// </summary>
        public static float RefuseShoveChance(float baseChance, float reputation, TolobReputationTable table) =>
            Mathf.Clamp01(baseChance - reputation * table.ChancePerPoint);

        public static float IntervalScale(float reputation, TolobReputationTable table)
        {
            // Hostile is checked first, so it wins if the thresholds overlap.
            if (reputation <= table.HostileAt)
                return table.HostileIntervalScale;
            if (reputation >= table.FriendlyAt)
                return table.FriendlyIntervalScale;
            return 1f;
        }
    }
}
