/*
 * Keeps the overall festival standings across the mini-game stations. Each frame, the server
 * compares every runner's State with the last one seen. When a station moves from Running to
 * Results, the server adds its Ranking to NaadymStandings and publishes the sorted table as a tab-
 * and newline-separated string in a SyncVar. Every peer rebuilds its board text from that string
 * only when the table or language changes, showing at most eight rows.
 */
using System.Text;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using TMPro;
using UnityEngine;

namespace MineRex.Activities.Naadym
{
    /// <summary>
    /// Зачёт Наадыма: суммарные места по мини-играм (хуреш,
    /// стрельба из лука). Учёт на сервере, таблица синхронизируется
    /// всем и выводится на табло.
    /// </summary>
    public sealed class NaadymTournament : NetworkBehaviour
    {
        private const int ShownRows = 8;

        /// <summary>Станции мини-игр Наадыма, итоги которых идут в зачёт</summary>
        [Tooltip("Станции мини-игр Наадыма, итоги которых идут в зачёт")]
        [SerializeField] private ActivityRunner[] _events = new ActivityRunner[0];
        [SerializeField] private TMP_Text _board;

        /// <summary>
        /// Filled only on the server, since WatchEvents alone adds to it; on clients it stays
        /// empty, and the synced table is what they see.
        /// </summary>
        private readonly NaadymStandings _standings = new();
        private ActivityState[] _seen = new ActivityState[0];

        /// <summary>
        /// One line per row: name, points and wins separated by tabs.
        /// </summary>
        public readonly SyncVar<string> _table = new(string.Empty);
        public readonly SyncVar<int> _eventsPlayed = new();

        public NaadymStandings Standings => _standings;
        public int EventsPlayed => _eventsPlayed.Value;

        private NetworkObject _networkObject;
        private string _shown;

        public override void Awake()
        {
            base.Awake();
            _networkObject = GetComponent<NetworkObject>();
            // Sized once here, index for index with _events.
            _seen = new ActivityState[_events.Length];
        }

        private void Update()
        {
            if (_networkObject == null || !_networkObject.IsSpawned) { return; }
            if (IsServerInitialized) { WatchEvents(); }
            RefreshBoard();
        }

        /// <summary>
        /// Ловит переход станции из хода игры в завершение и добавляет её итоги в зачёт.
        /// </summary>
        private void WatchEvents()
        {
            for (int i = 0; i < _events.Length; i++)
            {
                var runner = _events[i];
                if (runner == null || !runner.IsNetworkSpawned) { continue; }
                var state = runner.State;
                // Only a Running-to-Results change seen between two frames counts, and once _seen
                // holds Results the same finish is not added again.
                if (state == ActivityState.Results && _seen[i] == ActivityState.Running)
                {
                    _standings.Add(runner.Ranking);
                    Publish();
                }
                _seen[i] = state;
            }
        }

        private void Publish()
        {
            var builder = new StringBuilder();
            foreach (var row in _standings.Sorted())
            {
                // Tabs and line breaks in a name become spaces so they cannot split cells or rows.
                builder.Append(row.Name.Replace('\t', ' ').Replace('\n', ' '))
                       .Append('\t').Append(row.Points).Append('\t').Append(row.Wins).Append('\n');
            }
            _table.Value = builder.ToString();
            _eventsPlayed.Value = _standings.EventsPlayed;
            Debug.Log($"[Activity] Наадым: зачёт после {_standings.EventsPlayed} мини-игр:\n{_table.Value}");
        }

        /// <summary>Табло на своем устройстве: перерисовывается при смене языка или таблицы</summary>
        private void RefreshBoard()
        {
            if (_board == null) { return; }
            // The key joins language and table, so the text is rebuilt only when one of them
            // changes.
            string key = MineRex.Core.Loc.Language + "|" + _table.Value;
            if (key == _shown) { return; }
            _shown = key;
            var builder = new StringBuilder(MineRex.Core.Loc.T("naadym.board.title"));
            // The trailing newline leaves an empty last element, which the cell count check skips.
            string[] rows = _table.Value.Split('\n');
            int shown = 0;
            foreach (string line in rows)
            {
                string[] cells = line.Split('\t');
                if (cells.Length < 3 || shown >= ShownRows) { continue; }
                shown++;
                builder.Append('\n').Append(MineRex.Core.Loc.T("naadym.board.row", shown,
                    cells[0], cells[1], cells[2]));
            }
            if (shown == 0) { builder.Append('\n').Append(MineRex.Core.Loc.T("naadym.board.empty")); }
            _board.text = builder.ToString();
        }
    }
}
