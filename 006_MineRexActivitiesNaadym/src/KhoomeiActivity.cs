using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

namespace MineRex.Activities.Naadym
{
    /// <summary>
    /// Naadym's khoomei rhythm: three lanes, three keys, one shared chart.
    /// </summary>
    public sealed class KhoomeiActivity : NetworkBehaviour, IActivity
    {
        public const string ActivityId = "naadym.khoomei";

        /// <summary>Song length, in seconds.</summary>
        public const float Seconds = 60f;
        public const float StartBpm = 70f;
        public const float EndBpm = 110f;

        /// <summary>Time shown falling before the first note reaches the line.</summary>
        public const float LeadIn = 3f;

        /// <summary>Extra time added to every judgement window.</summary>
        public const float LatencyAllowance = 0.15f;

        /// <summary>Seconds of silence after the last note before the song is over.</summary>
        private const float FinishAfterLastNote = 2f;

        public string Id => ActivityId;

        public readonly SyncVar<int> _seed = new();
        public readonly SyncVar<uint> _startTick = new();
        public readonly SyncVar<bool> _playing = new();

        public bool IsPlaying => IsNetworkSpawned && _playing.Value;
        public bool IsNetworkSpawned =>
            _networkObject != null && _networkObject.IsSpawned;

        /// <summary>This client's own score.</summary>
        public int LocalScore { get; private set; }

        /// <summary>Seconds since the song began. Negative during the lead-in.</summary>
        public float SongTime
        {
            get
            {
                if (!IsNetworkSpawned)
                {
                    return 0f;
                }

                // Tick arithmetic stays unsigned, so the smaller tick is always subtracted from
                // the larger and the sign is applied afterwards; subtracting the other way would
                // wrap to a huge positive time.
                var now = TimeManager.Tick;
                var start = _startTick.Value;
                // Example: ServerStart sets the start tick to the current tick, so with a 3-second
                // lead-in the first note sits at SongTime 3 rather than at zero.
                return now >= start
                    ? (float)TimeManager.TicksToTime(now - start)
                    : -(float)TimeManager.TicksToTime(start - now);
            }
        }

        /// <summary>
        /// Both sides generate the chart from the shared seed instead of
        /// syncing it — the notes are pure data.
        /// </summary>
        public IReadOnlyList<KhoomeiChart.Note> Chart
        {
            get
            {
                // The chart is rebuilt only when the synced seed changes, so a new round on the
                // same object picks up the new pattern without any note data being sent.
                if (_clientChart == null || _clientSeed != _seed.Value)
                {
                    _clientSeed = _seed.Value;
                    _clientChart = KhoomeiChart.Generate(
                        _seed.Value, Seconds, StartBpm, EndBpm, LeadIn);
                }

                return _clientChart;
            }
        }

        /// <summary>Fires on every judged press, with the points awarded.</summary>
        public event System.Action<int> Judged;

        private ActivityContext _context;
        private List<KhoomeiChart.Note> _chart;
        private List<KhoomeiChart.Note> _clientChart;
        private int _clientSeed;

        /// <summary>Which notes each participant has already consumed.</summary>
        private readonly Dictionary<int, HashSet<int>> _played = new();

        /// <summary>Server-side running score per participant.</summary>
        private readonly Dictionary<int, int> _score = new();

        private NetworkObject _networkObject;

        public override void Awake()
        {
            base.Awake();
            _networkObject = GetComponent<NetworkObject>();
        }

        public void ServerStart(ActivityContext context)
        {
            _context = context;
            // The range begins at 1 so a seed is never 0, and the client cache in Chart compares
            // against this value.
            _seed.Value = UnityEngine.Random.Range(1, int.MaxValue);
            _startTick.Value = TimeManager.Tick;
            // The server keeps its own chart for judging and must pass the same arguments as Chart
            // does, or presses would be judged against notes the client never sees.
            _chart = KhoomeiChart.Generate(_seed.Value, Seconds, StartBpm, EndBpm, LeadIn);
            _played.Clear();
            _score.Clear();

            // Only participants present at the start get an entry; a press from anyone else is
            // ignored because the lookup in ServerPressRpc fails.
            foreach (var participant in context.Participants)
            {
                _played[participant] = new HashSet<int>();
                _score[participant] = 0;
            }

            _playing.Value = true;
            // Resets the shown score on every observer, since TargetJudgedRpc only reaches clients
            // that have pressed.
            ObserversResetRpc();
        }

        public void ServerTick(float deltaTime)
        {
            if (_context == null || _chart == null)
            {
                return;
            }

            // An empty chart counts its last note as time 0, so the song ends two seconds after
            // the start tick.
            var last = _chart.Count > 0 ? _chart[_chart.Count - 1].Time : 0f;
            if (SongTime > last + FinishAfterLastNote)
            {
                _context.Finish(ActivityStopReason.Finished);
            }
        }

        /// <summary>Stops accepting presses from a participant who left.</summary>
        public void ServerParticipantLeft(int clientId) => _played.Remove(clientId);

        public void ServerStop(ActivityStopReason reason)
        {
            _context = null;
            _playing.Value = false;
        }

        /// <summary>Local press. The client does no judging — it only asks.</summary>
        public void RequestPress(int lane)
        {
            // The lane is cast to a byte without any check; the server compares it directly with
            // note lanes, so a value outside 0..2 never matches a note and earns zero points.
            ServerPressRpc((byte)lane);
        }

        [ServerRpc(RequireOwnership = false)]
        private void ServerPressRpc(byte lane, NetworkConnection caller = null)
        {
            // The caller is also required to have an entry in _played, which both limits presses
            // to participants and keeps presses after a leave from counting.
            if (caller == null || _chart == null
                || !_played.TryGetValue(caller.ClientId, out var played))
            {
                return;
            }

            var songTime = SongTime;

            // Take the nearest unconsumed note in the pressed lane.
            var best = -1;
            var bestDistance = float.MaxValue;
            for (var i = 0; i < _chart.Count; i++)
            {
                var note = _chart[i];
                if (note.Lane != lane || played.Contains(i))
                {
                    continue;
                }

                var distance = Mathf.Abs(note.Time - songTime);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = i;
                }

                // The note that crosses one second ahead is still compared before the break, so
                // the first upcoming note in the lane is always considered.
                if (note.Time > songTime + 1f)
                {
                    break; // Notes are ordered; nothing later can be closer.
                }
            }

            int points = best >= 0
                ? KhoomeiJudge.Points(_chart[best].Time, songTime, LatencyAllowance)
                : 0;

            // A miss consumes nothing, so a stray press cannot use up a note that is still coming.
            if (points > 0)
            {
                played.Add(best);
                _score[caller.ClientId] += points;
                _context.Scores.Set(caller.ClientId, _score[caller.ClientId]);
            }

            // Every press is answered, misses included with 0 points, so the HUD can show a miss
            // verdict.
            TargetJudgedRpc(caller, points, _score[caller.ClientId]);
        }

        [TargetRpc]
        private void TargetJudgedRpc(NetworkConnection connection, int points, int total)
        {
            LocalScore = total;
            Judged?.Invoke(points);
        }

        [ObserversRpc]
        private void ObserversResetRpc()
        {
            LocalScore = 0;
        }
    }
}
