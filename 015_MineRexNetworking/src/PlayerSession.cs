/*
 * Keeps the list of players in the current session with their name, locality and fall count, and
 * raises Changed only when a call actually alters the list or an entry. Lookups are linear
 * searches by client id. NetworkRoot prunes non-local entries whose clients have left the server,
 * and it clears the session when the network goes offline.
 */
using System;
using System.Collections.Generic;

namespace MineRex.Networking
{
    /// <summary>
    /// Сессия в лобби - кто вошёл: ник, локальность и число падений каждого игрока.
    /// </summary>
    public sealed class PlayerSession
    {
        public event Action Changed;

        public IReadOnlyList<PlayerSessionEntry> Players => _players;

        public bool TryGet(int clientId, out PlayerSessionEntry entry)
        {
            entry = _players.Find(p => p.ClientId == clientId);
            return entry != null;
        }

        /// <summary>
        /// For an existing id only the name is updated; the isLocal argument is ignored, because
        /// IsLocal is fixed when the entry is created.
        /// </summary>
        public void Set(int clientId, string name, bool isLocal)
        {
            if (TryGet(clientId, out PlayerSessionEntry entry))
            {
                if (entry.Name == name)
                {
                    return; // без реального изменения - без события
                }

                entry.Name = name;
            }
            else
            {
                _players.Add(new PlayerSessionEntry(clientId, name, isLocal));
            }

            Changed?.Invoke();
        }

        public void SetFalls(int clientId, int falls)
        {
            // An unknown id is ignored, so no entry is created here.
            if (!TryGet(clientId, out PlayerSessionEntry entry) || entry.Falls == falls)
            {
                return;
            }

            entry.Falls = falls;
            Changed?.Invoke();
        }

        /// <summary>Игрок с наибольшим числом падений (падений не было - null).</summary>
        public PlayerSessionEntry MostFalls()
        {
            PlayerSessionEntry result = null;
            foreach (PlayerSessionEntry entry in _players)
            {
                // The strict comparison keeps the earliest entry on ties: falls of 2, 3 and 3
                // yield the second player, and all zeros yield null.
                if (entry.Falls > 0 && (result == null || entry.Falls > result.Falls))
                {
                    result = entry;
                }
            }

            return result;
        }

        public void Remove(int clientId)
        {
            if (_players.RemoveAll(p => p.ClientId == clientId) > 0)
            {
                Changed?.Invoke();
            }
        }

        /// <summary>
        /// Убирает фантомные записи: не локальные игроки, которых уже нет среди подключённых.
        /// Возвращает число удалённых.
        /// </summary>
        public int Prune(Func<int, bool> isConnected)
        {
            // локальная запись не удаляется
            int removed = _players.RemoveAll(p => !p.IsLocal && !isConnected(p.ClientId));
            if (removed > 0)
            {
                Changed?.Invoke();
            }

            return removed;
        }

        public void Clear()
        {
            // Clearing an empty session raises no event, so listeners are not notified of a no-op.
            if (_players.Count == 0)
            {
                return;
            }

            _players.Clear();
            Changed?.Invoke();
        }

        private readonly List<PlayerSessionEntry> _players = new();
    }

    /// <summary>
    /// Entry values change only through PlayerSession inside this assembly, because the setters are
    /// internal; ClientId and IsLocal never change after construction.
    /// </summary>
    public sealed class PlayerSessionEntry
    {
        public PlayerSessionEntry(int clientId, string name, bool isLocal)
        {
            ClientId = clientId;
            Name = name;
            IsLocal = isLocal;
        }

        public int ClientId { get; }
        public string Name { get; internal set; }
        public bool IsLocal { get; }
        public int Falls { get; internal set; }
    }
}
