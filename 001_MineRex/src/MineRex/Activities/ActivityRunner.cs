using System;
using System.Collections.Generic;
using MineRex.Core;
using MineRex.Networking;
using FishNet.Connection;
using FishNet.Managing.Scened;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Transporting;
using UnityEngine;

namespace MineRex.Activities
{
    // =================================================================
    // Ядро активности: игровая фаза крутит state-machine.
    //
    //   Сервер: ActivityStateMachine + IActivity (игра: правила, победа)
    //   Клиенты: читают SyncVar состояния/участников/готовности и
    //            показывают игроку, что происходит
    //
    // Activity НЕ знает про UI и меню: это просто NetworkBehaviour,
    // лобби — одно из UI-окон поверх этого ядра.
    // =================================================================

    public sealed class ActivityRunner : NetworkBehaviour
    {
        public const string LogPrefix = "[Activity] ";

        private static readonly List<ActivityRunner> Instances = new List<ActivityRunner>();

        [SerializeField] private ActivityConfig _config;

        [Tooltip("Компонент, реализующий IActivity (сама игра)")]
        [SerializeField] private MonoBehaviour _activity;

        [Tooltip("Точки появления участников на арене (по кругу)")]
        [SerializeField] private Transform[] _arenaPoints = new Transform[0];

        [Tooltip("Куда участники возвращаются после итогов (рядом с зоной, но не в ней)")]
        [SerializeField] private Transform _returnPoint;

        [Tooltip("Разброс точек возвращения, м")]
        [SerializeField, Min(0f)] private float _returnSpread = 1.5f;

        [Tooltip("Где стоят зрители на арене в этой же сцене (5.7b); пусто — как участники")]
        [SerializeField] private Transform[] _spectatorPoints = new Transform[0];

        private NetworkObject _networkObject;
        private ActivityStateMachine _machine;
        private IActivity _game;
        private ActivityRoom _room;

        /// <summary>Сколько ждём загрузки сцены арены у игрока, с.</summary>
        private const float ArenaLoadTimeout = 20f;
        private float _arrivingSince;
        private int _announcedCount;

        public readonly SyncVar<ActivityState> _state = new SyncVar<ActivityState>();
        public readonly SyncVar<uint> _stateStartTick = new SyncVar<uint>();
        public readonly SyncVar<float> _stateDuration = new SyncVar<float>();
        public readonly SyncVar<ActivityStopReason> _stopReason = new SyncVar<ActivityStopReason>();
        public readonly SyncVar<byte> _readyCount = new SyncVar<byte>();
        public readonly SyncList<int> _participants = new SyncList<int>();
        public readonly SyncList<int> _readyPlayers = new SyncList<int>();
        public readonly SyncList<int> _spectators = new SyncList<int>();
        public readonly SyncList<int> _eliminated = new SyncList<int>();
        public readonly SyncList<int> _rematchVoters = new SyncList<int>();
        public readonly SyncList<ScoreEntry> _ranking = new SyncList<ScoreEntry>();

        private readonly ScoreBoard _scores = new ScoreBoard();
        private int _rankedVersion = -1;
        private readonly List<int> _inArena = new List<int>();
        private readonly List<int> _readyBuffer = new List<int>();
        private readonly List<ScoreEntry> _rankingBuffer = new List<ScoreEntry>();
        private string _serverArenaScene = string.Empty;
        private string _gameArenaScene = string.Empty;
        private readonly List<int> _arriving = new List<int>();
        private readonly List<int> _queuedJoin = new List<int>();
        private readonly List<int> _feedBuffer = new List<int>();

        public event Action<ActivityState, ActivityState> StateChanged;

        public ActivityConfig Config => _config;
        public string ActivityId => _game == null ? name : _game.Id;
        public string DisplayName => _config != null ? _config.DisplayName : name;
        public ActivityRules Rules => _config != null ? _config.ToRules() : default;
        public string RulesText => _config != null ? _config.RulesText : string.Empty;
        public ActivityState State => _state.Value;
        public ActivityStopReason LastStopReason => _stopReason.Value;
        public IReadOnlyList<int> Participants => _participants;
        public int ReadyCount => _readyCount.Value;
        public IReadOnlyList<ScoreEntry> Ranking => _ranking;
        public ScoreFormat ScoreFormat => _config != null ? _config.ScoreFormat : ScoreFormat.Points;

        public string WinnersText => IsNetworkSpawned
            ? ActivityBoard.DescribeWinners(_ranking, ScoreFormat)
            : string.Empty;

        public bool IsLocalInRanking
        {
            get
            {
                int clientId = LocalClientId;
                for (int i = 0; i < _ranking.Count; i++)
                {
                    if (_ranking[i].ClientId == clientId) return true;
                }
                return false;
            }
        }

        /// <summary>Сколько осталось до конца текущего состояния, с (0 — нет таймера).</summary>
        public float TimeLeft
        {
            get
            {
                // A duration of 0 or less means the state has no timer.
                if (!IsNetworkSpawned || _stateDuration.Value <= 0f) return 0f;
                uint tick = TimeManager.Tick;
                // Guards against a tick at or before the start tick, because the uint subtraction
                // would wrap around.
                float elapsed = tick > _stateStartTick.Value
                    ? (float)TimeManager.TicksToTime(tick - _stateStartTick.Value)
                    : 0f;
                return Mathf.Max(0f, _stateDuration.Value - elapsed);
            }
        }

        /// <summary>Наш clientId, -1 если ещё не знаем (до соединения).</summary>
        public int LocalClientId => IsNetworkSpawned && IsClientInitialized && ClientManager.Connection != null
            ? ClientManager.Connection.ClientId
            : -1;

        public bool IsNetworkSpawned => _networkObject != null && _networkObject.IsSpawned;

        public bool IsParticipant(int clientId) => _participants.Contains(clientId);

        // --- Зрители ---

        public IReadOnlyList<int> Spectators => _spectators;
        public bool IsSpectator(int clientId) => _spectators.Contains(clientId);
        public bool IsLocalSpectator => _spectators.Contains(LocalClientId);

        // --- Выбывшие и зрители — одно состояние «призрак» ---

        public bool IsEliminated(int clientId) => _eliminated.Contains(clientId);
        public bool IsLocalEliminated => _eliminated.Contains(LocalClientId);

        /// <summary>Призрак: выбыл или смотрит игру.</summary>
        public bool IsLocalGhost => IsLocalSpectator || IsLocalEliminated;

        /// <summary>Потолок зрителей из конфига (0 — зрителей не пускают).</summary>
        public int MaxSpectators => _config != null ? _config.MaxSpectators : 0;

        public bool IsReady(int clientId) => _readyPlayers.Contains(clientId);
        public Transform ReturnPoint => _returnPoint;

        public bool IsLocalParticipant => _participants.Contains(LocalClientId);
        public bool IsLocalReady => _readyPlayers.Contains(LocalClientId);
        public int RematchVotes => _rematchVoters.Count;
        public bool IsLocalRematchVoter => _rematchVoters.Contains(LocalClientId);

        public static IReadOnlyList<ActivityRunner> All => Instances;

        /// <summary>
        /// The static list covers every enabled runner, including ones that are not spawned.
        /// Cross-activity checks filter with IsServerInitialized.
        /// </summary>
        private void OnEnable() => Instances.Add(this);

        private void OnDisable() => Instances.Remove(this);

        // Уходя вместе со сценой, пока локальный призрак смотрит, активность снимает и свой фид.
        private void OnDestroy() => SpectateFeed.Clear(this);

        public override void Awake()
        {
            _networkObject = GetComponent<NetworkObject>();
            _game = _activity as IActivity;
            _room = GetComponent<ActivityRoom>();
        }

        public override void OnStartServer()
        {
            base.OnStartServer();

            // Without a config or game component, no machine is created. Every server command then
            // returns false, and Update does nothing.
            if (_config == null || _game == null)
            {
                Debug.LogError(LogPrefix +
                               $"{name}: не заданы ActivityConfig или компонент IActivity.", this);
                return;
            }

            _machine = new ActivityStateMachine(_config.ToRules());
            _machine.StateChanged += OnMachineStateChanged;
            ServerManager.OnRemoteConnectionState += OnRemoteConnectionState;
        }

        public override void OnStopServer()
        {
            base.OnStopServer();

            if (ServerManager != null)
            {
                ServerManager.OnRemoteConnectionState -= OnRemoteConnectionState;
            }

            // The machine is cancelled before the handler is removed, so the cancel transition
            // still runs through OnMachineStateChanged.
            if (_machine != null)
            {
                _machine.Cancel();
                _machine.StateChanged -= OnMachineStateChanged;
                _machine = null;
            }
        }

        // --- Серверные команды (зовёт лобби) ---

        [Server]
        public bool ServerJoin(int clientId)
        {
            // «Скоро»-активность не запускается: участников не пускаем даже
            // при открытом лобби (обход — IgnoreComingSoon).
            if (ComingSoon && !IgnoreComingSoon) return false;
            return Apply(_machine != null && _machine.Join(clientId));
        }

        [Server]
        public bool ServerLeave(int clientId)
        {
            _queuedJoin.Remove(clientId); // передумал (в т.ч. дисконнект)
            if (_machine == null) return false;
            // Only a participant of a running match counts as having left the game. Their score is
            // marked and the game is told, so a leave during Lobby or Results does not touch
            // scores.
            if (_machine.State == ActivityState.Running && _machine.IsParticipant(clientId))
            {
                _scores.MarkLeft(clientId);
                _game.ServerParticipantLeft(clientId);
            }
            // Выбывший, ушедший до конца, — «игрок ушёл», не зритель.
            if (_eliminated.Remove(clientId) && TryGetAvatar(clientId, out IPlayerAvatar eliminated))
            {
                eliminated.ServerSetSpectating(false);
            }
            _inArena.Remove(clientId);
            _arriving.Remove(clientId);
            return Apply(_machine.Leave(clientId));
        }

        [Server]
        public bool ServerSetReady(int clientId, bool ready)
        {
            return Apply(_machine != null && _machine.SetReady(clientId, ready));
        }

        [Server]
        public bool ServerRequestStart()
        {
            return Apply(_machine != null && _machine.RequestStart());
        }

        [Server]
        public void ServerCancel()
        {
            _machine?.Cancel();
            Apply(true);
        }

        /// <summary>
        /// Досрочные итоги по текущему счёту, не дожидаясь конца таймера;
        /// причина — TimeUp.
        /// </summary>
        [Server]
        public bool ServerFinishNow()
        {
            return Apply(_machine != null && _machine.Finish(ActivityStopReason.TimeUp));
        }

        // --- Запись прямо из меню ---

        /// <summary>Ещё набор: старт не начат.</summary>
        public bool IsRecruiting =>
            State == ActivityState.Idle || State == ActivityState.Lobby || State == ActivityState.Countdown;

        /// <summary>«Скоро» — из меню не пускают даже при открытом лобби.</summary>
        public bool ComingSoon => _config != null && _config.ComingSoon;

        /// <summary>
        /// Разрешает запись в «скоро»-активности. Влияет на ServerJoin,
        /// ServerJoinFromMenu и ServerQueueJoin.
        /// </summary>
        public static bool IgnoreComingSoon { get; set; }

        /// <summary>Есть ли свободный слот.</summary>
        public bool HasFreePlace => Participants.Count < Rules.MaxPlayers;

        /// <summary>
        /// Запись из меню: пока идёт набор — сразу, на итогах — в очередь на
        /// следующий запуск. Из других набирающих активностей игрок выходит
        /// (игрок в одной, записался в другую).
        /// </summary>
        [Server]
        public bool ServerJoinFromMenu(int clientId)
        {
            // на экране итогов — запись на следующий запуск
            if (_machine != null && _machine.State == ActivityState.Results) return ServerQueueJoin(clientId);
            if (_machine == null) return false;
            // «Скоро»-активность: записаться нельзя (обход — IgnoreComingSoon).
            if (ComingSoon && !IgnoreComingSoon) return false;
            if (!IsRecruiting || IsParticipant(clientId)) return false;
            // зритель в любой активности — сначала «Покинуть»
            if (IsSpectatingAnywhere(clientId)) return false;
            // A player who is playing in another activity that is no longer recruiting cannot sign
            // up here. While recruiting elsewhere, they are moved instead.
            foreach (ActivityRunner other in Instances)
            {
                if (other == this || !other.IsServerInitialized) continue;
                if (other.IsParticipant(clientId) && !other.IsRecruiting) return false; // в игре — нельзя
            }
            // записываемся сюда ТОЛЬКО если есть место — иначе игрок пропал бы,
            // удалившись из других активностей ниже
            if (!HasFreePlace) return false;
            // если стоит в другой набирающей активности — выходим оттуда
            foreach (ActivityRunner other in Instances)
            {
                if (other == this || !other.IsServerInitialized) continue;
                // ServerLeave on another runner also syncs that runner's lists and chat count.
                if (other.IsParticipant(clientId)) other.ServerLeave(clientId);
            }
            return ServerJoin(clientId);
        }

        /// <summary>
        /// Запись на следующий запуск, пока на экране итоги предыдущего:
        /// игрок встаёт в очередь, её разбирают, когда снова начнётся набор.
        /// </summary>
        [Server]
        public bool ServerQueueJoin(int clientId)
        {
            // «Скоро»-активность — запись недоступна ни сразу, ни в очередь.
            if (ComingSoon && !IgnoreComingSoon) return false;
            if (_machine == null || _machine.State != ActivityState.Results) return false;
            // зритель где-либо в очередь не встаёт
            if (IsParticipant(clientId) || _queuedJoin.Contains(clientId) || IsSpectatingAnywhere(clientId)) return false;
            // The queue is capped at MaxPlayers. Draining it can still fail per player if the
            // activity fills first, and those refusals are silent.
            if (_queuedJoin.Count >= _machine.Rules.MaxPlayers) return false;
            if (!ServerManager.Clients.ContainsKey(clientId)) return false;
            // в очередь — только если ещё нигде не в игре
            foreach (ActivityRunner other in Instances)
            {
                if (other == this || !other.IsServerInitialized) continue;
                if (other.IsParticipant(clientId) && !other.IsRecruiting) return false;
            }
            _queuedJoin.Add(clientId);
            Debug.Log(LogPrefix + $"{ActivityId}: игрок #{clientId} в очереди на запись после итогов.");
            return true;
        }

        /// <summary>Стоит ли игрок в очереди на следующий запуск этой активности.</summary>
        public bool IsJoinQueued(int clientId) => _queuedJoin.Contains(clientId);

        /// <summary>Сколько игроков в очереди на следующий запуск.</summary>
        public int QueuedJoinCount => _queuedJoin.Count;

        private void DrainQueuedJoins()
        {
            // Очередь разбираем, когда снова идёт набор. Список копируем в
            // локальный буфер: ServerJoinFromMenu может менять очереди.
            if (_queuedJoin.Count == 0 || !IsRecruiting) return;
            // The queue is copied and cleared before joining, because ServerJoinFromMenu may queue
            // or leave again while the loop runs.
            int[] buffer = _queuedJoin.ToArray();
            _queuedJoin.Clear();
            foreach (int clientId in buffer)
            {
                // ушёл до запуска — запись пропадает; отказ молчит
                if (ServerManager.Clients.ContainsKey(clientId)) ServerJoinFromMenu(clientId);
            }
        }

        /// <summary>
        /// Стоит ли клиент где-либо зрителем — тогда новых записей в активность
        /// нет. Выбывшие (IsEliminated) записью не блокируются.
        /// </summary>
        private static bool IsSpectatingAnywhere(int clientId)
        {
            foreach (ActivityRunner other in Instances)
            {
                if (!other.IsServerInitialized) continue;
                if (other.IsSpectator(clientId)) return true;
            }
            return false;
        }

        /// <summary>Стоит ли клиент где-либо участником или зрителем — кроме этой.</summary>
        private bool BusyElsewhere(int clientId)
        {
            foreach (ActivityRunner other in Instances)
            {
                if (other == this || !other.IsServerInitialized) continue;
                if (other.IsParticipant(clientId) || other.IsSpectator(clientId)) return true;
            }
            return false;
        }

        // --- Зрители ---

        /// <summary>
        /// Игрок смотрит игру. Допуск решает SpectatorRules: участник или
        /// зритель в другой активности получает отказ — сначала «Покинуть».
        /// </summary>
        [Server]
        public bool ServerSpectate(int clientId)
        {
            if (_machine == null || !ServerManager.Clients.ContainsKey(clientId))
            {
                Debug.Log(LogPrefix + $"{ActivityId}: зритель #{clientId} отклонён: нет машины или соединения.");
                return false;
            }
            // SpectatorRules decides admission from the state, membership, current count against
            // the cap, and being busy in another activity. Any result other than None is a
            // refusal.
            SpectateBlock rejection = SpectatorRules.Check(
                _machine.State, _machine.IsParticipant(clientId), IsSpectator(clientId),
                _spectators.Count, MaxSpectators, BusyElsewhere(clientId));
            if (rejection != SpectateBlock.None)
            {
                Debug.Log(LogPrefix +
                          $"{ActivityId}: зритель #{clientId} отклонён: {rejection} " +
                          $"(зрителей {_spectators.Count}/{MaxSpectators}, состояние {_machine.State}).");
                return false;
            }
            _spectators.Add(clientId);
            if (TryGetAvatar(clientId, out IPlayerAvatar avatar))
            {
                avatar.ServerSetSpectating(true);
            }
            // With a scene arena in use, the spectator goes through the same load-then-place path
            // as participants. Without one, they are teleported at once and counted as in the
            // arena.
            string scene = _gameArenaScene;
            if (!string.IsNullOrEmpty(scene))
            {
                if (ServerManager.Clients.TryGetValue(clientId, out NetworkConnection connection))
                {
                    // появляется в арене, когда сцена у него загрузится
                    _arriving.Add(clientId);
                    _arrivingSince = Time.time;
                    SceneManager.LoadConnectionScenes(connection,
                        ArenaLoadData(scene));
                }
            }
            else if (TryGetAvatar(clientId, out IPlayerAvatar spectatorAvatar))
            {
                // своей сцены нет — зрителя к игрокам
                Transform seat = SpectatorPoint(_spectators.Count - 1);
                spectatorAvatar.ServerTeleport(seat.position, seat.rotation);
                _inArena.Add(clientId);
            }
            Debug.Log(LogPrefix + $"{ActivityId}: игрок #{clientId} смотрит игру.");
            return true;
        }

        /// <summary>
        /// Игрок выбыл, но остаётся в матче смотреть игру призраком. Он НЕ
        /// зритель: запись на следующий запуск ему открыта. Выбывших может
        /// быть любое число.
        /// </summary>
        [Server]
        public bool ServerEliminate(int clientId)
        {
            // Elimination only applies during Running, to a participant, and once per player. The
            // eliminated player stays a participant and is not a spectator.
            if (_machine == null || _machine.State != ActivityState.Running)
                return false;
            if (!_machine.IsParticipant(clientId) || _eliminated.Contains(clientId)) return false;
            _eliminated.Add(clientId);
            if (TryGetAvatar(clientId, out IPlayerAvatar avatar))
            {
                avatar.ServerSetSpectating(true);
            }
            Debug.Log(LogPrefix + $"{ActivityId}: игрок #{clientId} выбыл и смотрит игру призраком.");
            return true;
        }

        /// <summary>Конец игры: выбывшие снова видны (призрачность снята).</summary>
        private void ReleaseEliminated()
        {
            // Iterates over a copy, then clears the list. Avatars that no longer exist are
            // skipped, but their ids are still removed.
            foreach (int clientId in new List<int>(_eliminated))
            {
                if (TryGetAvatar(clientId, out IPlayerAvatar avatar))
                {
                    avatar.ServerSetSpectating(false);
                }
            }
            _eliminated.Clear();
        }

        /// <summary>Зритель ушёл сам — пропадает из списка зрителей.</summary>
        [Server]
        public bool ServerStopSpectating(int clientId)
        {
            if (!_spectators.Remove(clientId)) return false;
            bool wasInArena = _inArena.Remove(clientId);
            bool wasArriving = _arriving.Remove(clientId);
            if (TryGetAvatar(clientId, out IPlayerAvatar avatar))
            {
                avatar.ServerSetSpectating(false);
            }
            // A spectator who reached the arena is sent back to the single return spot (index 0 of
            // 1). Anyone in the arena or still loading also gets the scene unloaded.
            if (wasInArena) SendBack(clientId, 0, 1);
            if (wasInArena || wasArriving) UnloadArenaFor(new List<int> { clientId });
            Debug.Log(LogPrefix + $"{ActivityId}: игрок #{clientId} перестал смотреть.");
            return true;
        }

        private void ClearSpectators()
        {
            foreach (int clientId in new List<int>(_spectators))
            {
                if (TryGetAvatar(clientId, out IPlayerAvatar avatar))
                {
                    avatar.ServerSetSpectating(false);
                }
            }
            _spectators.Clear();
        }

        /// <summary>
        /// Точка зрителя без сцены арены: свои точки зрителей, иначе точки
        /// участников с конца.
        /// </summary>
        private Transform SpectatorPoint(int index)
        {
            if (_spectatorPoints.Length != 0)
            {
                // Spectator seats cycle. With 2 seats, spectator indices 0, 1, 2 take seats 0, 1,
                // 0.
                return _spectatorPoints[index % _spectatorPoints.Length];
            }
            // With no points at all, the runner's own transform is the seat.
            if (_arenaPoints.Length == 0) return transform;
            // Without spectator seats, participant points are taken from the end. With 4 points,
            // index 0 is point 3, index 1 is point 2, and index 5 is point 2 again (5 % 4 = 1).
            return _arenaPoints[_arenaPoints.Length - 1 - index % _arenaPoints.Length];
        }

        // --- Клиентские запросы (кнопки лобби) ---

        /// <summary>Записаться: через комнату, иначе напрямую.</summary>
        public void RequestJoin()
        {
            ServerJoinRpc();
        }

        [ServerRpc(RequireOwnership = false)]
        private void ServerJoinRpc(NetworkConnection caller = null)
        {
            if (caller == null) return;
            // The room gets the first try at entry. A direct menu join happens only if there is no
            // room or the room refuses.
            if (_room == null || !_room.ServerEnter(caller.ClientId))
            {
                ServerJoinFromMenu(caller.ClientId);
            }
        }

        /// <summary>Записаться зрителем.</summary>
        public void RequestSpectate()
        {
            ServerSpectateRpc();
        }

        [ServerRpc(RequireOwnership = false)]
        private void ServerSpectateRpc(NetworkConnection caller = null)
        {
            if (caller != null) ServerSpectate(caller.ClientId);
        }

        public void RequestToggleReady() => ServerToggleReadyRpc();
        public void RequestStartByHost() => ServerStartRpc();
        public void RequestLeave() => ServerLeaveRpc();

        /// <summary>Голос «Сыграть ещё раз!».</summary>
        public void RequestRematch() => ServerRematchRpc();

        [ServerRpc(RequireOwnership = false)]
        private void ServerRematchRpc(NetworkConnection caller = null)
        {
            if (caller != null && _machine != null)
            {
                Apply(_machine.VoteRematch(caller.ClientId));
            }
        }

        /// <summary>Хост отменяет активность.</summary>
        public void RequestCancelByHost() => ServerCancelRpc();

        [ServerRpc(RequireOwnership = false)]
        private void ServerLeaveRpc(NetworkConnection caller = null)
        {
            if (caller == null) return;
            // Leave from a spectator ends spectating only. The participant path below is not
            // reached.
            if (_machine != null && IsSpectator(caller.ClientId))
            {
                ServerStopSpectating(caller.ClientId);
                return;
            }
            if (caller == null || _machine == null || !_machine.IsParticipant(caller.ClientId)) return;
            // был в арене (или ехал туда) — вернуть на площадку и снять сцену
            bool wasInArena = _inArena.Contains(caller.ClientId);
            bool wasArriving = _arriving.Contains(caller.ClientId);
            ServerLeave(caller.ClientId);
            if (wasInArena) SendBack(caller.ClientId, 0, 1);
            if (wasInArena || wasArriving) UnloadArenaFor(new List<int> { caller.ClientId });
            Debug.Log(LogPrefix + $"{ActivityId}: игрок #{caller.ClientId} вышел сам.");
        }

        [ServerRpc(RequireOwnership = false)]
        private void ServerCancelRpc(NetworkConnection caller = null)
        {
            // Cancel and start are honored only for the connection local to the server process.
            // Remote callers are ignored silently.
            if (caller != null && caller.IsLocalClient) ServerCancel();
        }

        [ServerRpc(RequireOwnership = false)]
        private void ServerToggleReadyRpc(NetworkConnection caller = null)
        {
            if (caller != null && _machine != null)
            {
                // Toggles against the machine's current value, so two quick presses cancel each
                // other out.
                ServerSetReady(caller.ClientId, !_machine.IsReady(caller.ClientId));
            }
        }

        [ServerRpc(RequireOwnership = false)]
        private void ServerStartRpc(NetworkConnection caller = null)
        {
            if (caller != null && caller.IsLocalClient) ServerRequestStart();
        }

        // --- Сервер: тик и обработка смены состояния ---

        private void Update()
        {
            // Server only. _machine is null until OnStartServer succeeds, which also covers a
            // missing config or game component.
            if (_machine == null || !IsNetworkSpawned || !IsServerInitialized) return;

            _machine.Tick(Time.deltaTime);
            if (_machine.State == ActivityState.Running)
            {
                _game.ServerTick(Time.deltaTime);
            }
            // Apply runs every frame even without a change because the timer and state must reach
            // clients. SyncList and the ready count only write when values differ, so this costs
            // no extra sync traffic.
            Apply(true); // шлём таймер и состояние — они меняются каждый тик
            // Queued joins are drained after the tick, so a transition into Lobby or Idle in this
            // same frame lets the queue in at once.
            DrainQueuedJoins();
            KeepArenaScene();
            PlaceArrivals();
        }

        private string WantedArenaScene => _game is IActivitySceneArena sceneGame
            ? sceneGame.ArenaScene ?? string.Empty
            : string.Empty;

        /// <summary>
        /// Preloads the game's arena scene for all connections while idle, and swaps it when
        /// WantedArenaScene changes. It never swaps while anyone is in the arena or on the way, so
        /// nobody loses the scene under their feet.
        /// </summary>
        private void KeepArenaScene()
        {
            // Во время игры и итогов сцену не трогаем.
            if (_machine.State == ActivityState.Running ||
                _machine.State == ActivityState.Results) return;
            string wanted = WantedArenaScene;
            // Пока кто-то в арене или едет туда — тоже не трогаем.
            if (wanted == _serverArenaScene || _inArena.Count > 0 || _arriving.Count > 0) return;
            if (!string.IsNullOrEmpty(_serverArenaScene))
            {
                SceneManager.UnloadConnectionScenes(new SceneUnloadData(_serverArenaScene));
            }
            _serverArenaScene = wanted;
            if (!string.IsNullOrEmpty(wanted))
            {
                SceneManager.LoadConnectionScenes(ArenaLoadData(wanted));
                Debug.Log(LogPrefix + $"{ActivityId}: площадка — сцена {wanted}.");
            }
        }

        // AutomaticallyUnload = false: сцену арены снимаем сами —
        // KeepArenaScene и UnloadArenaFor.
        private static SceneLoadData ArenaLoadData(string scene) =>
            new SceneLoadData(scene) { Options = { AutomaticallyUnload = false } };

        /// <summary>
        /// Загружает сцену арены участникам; на клетки их ставит PlaceArrivals,
        /// когда сцена у них откроется.
        /// </summary>
        private void LoadArenaFor(IReadOnlyList<int> clientIds, string scene)
        {
            // _gameArenaScene is set before the connection loop. PlaceArrivals and UnloadArenaFor
            // rely on it even when no connection was found.
            _gameArenaScene = scene;
            var connections = new List<NetworkConnection>();
            foreach (int clientId in clientIds)
            {
                if (ServerManager.Clients.TryGetValue(clientId, out NetworkConnection connection))
                {
                    connections.Add(connection);
                    _arriving.Add(clientId);
                }
            }
            // One shared timestamp for the whole batch. A later arrival (a spectator) restarts the
            // 20 s timeout for everyone still waiting.
            _arrivingSince = Time.time;
            if (connections.Count > 0)
            {
                SceneManager.LoadConnectionScenes(connections.ToArray(), ArenaLoadData(scene));
            }
        }

        /// <summary>Ставит прибывших участников на клетки, как только сцена у них открыта.</summary>
        private void PlaceArrivals()
        {
            // Waits until the client reports the scene as loaded and the arena component for it
            // exists. Until then the player stays in _arriving and is retried every frame.
            if (_arriving.Count == 0) return;
            bool timedOut = Time.time - _arrivingSince > ArenaLoadTimeout;
            // Iterates backwards because entries are removed by index inside the loop.
            for (int i = _arriving.Count - 1; i >= 0; i--)
            {
                int clientId = _arriving[i];
                // A disconnected client is dropped from the arrival list with no teleport.
                if (!ServerManager.Clients.TryGetValue(clientId, out NetworkConnection connection))
                {
                    _arriving.RemoveAt(i);
                    continue;
                }
                if (HasScene(connection, _gameArenaScene) &&
                    ActivityArena.TryFind(_gameArenaScene, out ActivityArena arena) &&
                    TryGetAvatar(clientId, out IPlayerAvatar avatar))
                {
                    // Spectators and participants use separate pose sequences, indexed by their
                    // position in their own list. IndexOf falls back to 0 if the id is missing.
                    Pose pose = IsSpectator(clientId)
                        ? arena.SpectatorPose(IndexOf(_spectators, clientId))
                        : arena.SpawnPose(IndexOf(_machine.Participants, clientId));
                    avatar.ServerTeleport(pose.position, pose.rotation);
                    _inArena.Add(clientId);
                    _arriving.RemoveAt(i);
                }
                else if (timedOut)
                {
                    // сцена не загрузилась вовремя — игрок остаётся в мире,
                    // из очереди прибытия его убираем
                    Debug.LogWarning(LogPrefix + $"{ActivityId}: у игрока #{clientId} не загрузилась сцена {_gameArenaScene} — остаётся в мире.", this);
                    _arriving.RemoveAt(i);
                    ServerStopSpectating(clientId);
                }
            }
        }

        /// <summary>Снимает сцену арены с уходящих, пока соединение ещё живо.</summary>
        private void UnloadArenaFor(List<int> clientIds)
        {
            // Does nothing when no arena scene is in use or the list is empty. Only connections
            // that actually have the scene loaded get an unload.
            if (string.IsNullOrEmpty(_gameArenaScene) || clientIds.Count == 0) return;
            var connections = new List<NetworkConnection>();
            foreach (int clientId in clientIds)
            {
                if (ServerManager.Clients.TryGetValue(clientId, out NetworkConnection connection) &&
                    HasScene(connection, _gameArenaScene))
                {
                    connections.Add(connection);
                }
            }
            if (connections.Count > 0)
            {
                var options = new SceneUnloadData(_gameArenaScene);
                // KeepUnused leaves the scene loaded on the server after these clients leave it,
                // so players still in the arena are unaffected.
                options.Options.Mode = FishNet.Managing.Scened.UnloadOptions.ServerUnloadMode.KeepUnused;
                SceneManager.UnloadConnectionScenes(connections.ToArray(), options);
            }
        }

        private static bool HasScene(NetworkConnection connection, string sceneName)
        {
            foreach (UnityEngine.SceneManagement.Scene scene in connection.Scenes)
            {
                if (scene.name == sceneName) return true;
            }
            return false;
        }

        private static int IndexOf(IReadOnlyList<int> list, int value)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i] == value) return i;
            }
            // A missing id yields 0, so callers get the first pose or cell instead of an
            // out-of-range index.
            return 0;
        }

        private string ChatName => _config != null ? _config.DisplayNameRaw : name;

        /// <summary>Запись/отмена записи в чат — только при смене числа участников.</summary>
        private void AnnounceSignups()
        {
            int count = _machine.State == ActivityState.Lobby || _machine.State == ActivityState.Countdown
                ? _machine.Participants.Count
                : 0;
            if (count == _announcedCount) return;
            _announcedCount = count;
            if (count > 0) ActivityChat.Signup(ChatName, count, _machine.Rules.MaxPlayers);
        }

        /// <summary>Отсчёт, старт игры и итоги — в чат, по одному разу.</summary>
        private void AnnounceState(ActivityState next)
        {
            switch (next)
            {
                case ActivityState.Countdown:
                    ActivityChat.Countdown(ChatName, _machine.StateDuration, _machine.Participants.Count);
                    break;
                case ActivityState.Running:
                    ActivityChat.Started(ChatName, _machine.Participants.Count);
                    break;
                case ActivityState.Results:
                    ActivityChat.Finished(ChatName, ActivityChat.WinnerNames(_ranking));
                    break;
            }
        }

        /// <summary>
        /// The order matters. Leaving Running stops the game and freezes the final ranking before
        /// _state is published, so clients that see Results also get the final list. Entering
        /// Running resets scores before the arena move and ServerStart.
        /// </summary>
        private void OnMachineStateChanged(ActivityState previous, ActivityState next)
        {
            // ServerStop gets the machine's stop reason, and only the transition out of Running
            // stops the game. ReleaseEliminated runs after RebuildRanking, so un-ghosting cannot
            // change the recorded result.
            if (previous == ActivityState.Running)
            {
                _game.ServerStop(_machine.LastStopReason);
                _stopReason.Value = _machine.LastStopReason;
                RebuildRanking();
                ReleaseEliminated();
            }
            if (next == ActivityState.Running)
            {
                // Scores are reset to the new participant list before the first RebuildRanking.
                // Without this, a rematch would start with the previous match's totals.
                _scores.Reset(_machine.Participants);
                RebuildRanking();
            }

            // The start tick and duration are written before _state. TimeLeft on clients is
            // computed from these two values, so a client reading the new state never pairs it
            // with the old timer.
            _stateStartTick.Value = TimeManager.Tick;
            _stateDuration.Value = _machine.StateDuration;
            _state.Value = next;
            AnnounceState(next); // чат: отсчёт, старт, итоги

            // SendToArena runs before ServerStart so that, when the game starts, avatars without a
            // scene arena are already teleported. With a scene arena they are only queued in
            // _arriving.
            if (next == ActivityState.Running)
            {
                SendToArena();
                _game.ServerStart(new ActivityContext(
                    _machine.Participants,
                    _machine.Rules,
                    _machine.Finish,
                    _scores,
                    AvatarOf,
                    ServerEliminate));
            }
            // Вернулись в Idle или отсчёт сорвался — все с арены на площадку,
            // зрители снимаются.
            if (next == ActivityState.Idle || (previous == ActivityState.Countdown && next == ActivityState.Lobby))
            {
                ReturnFromArena();
                ClearSpectators();
            }
            // Реванш после итогов: с арены уходят только те, кого нет в новом составе.
            if (previous == ActivityState.Results && next == ActivityState.Countdown)
            {
                ReturnNonParticipantsFromArena();
                ClearSpectators();
            }
        }

        /// <summary>
        /// Вывод на площадку: если у игры своя сцена арены — грузим её
        /// участникам; без сцены — на точки арены по кругу.
        /// </summary>
        private void SendToArena()
        {
            // Arena bookkeeping is reset for the new match before anyone is loaded or placed.
            _inArena.Clear();
            _arriving.Clear();
            _gameArenaScene = string.Empty;
            IReadOnlyList<int> participants = _machine.Participants;
            string scene = WantedArenaScene;
            if (!string.IsNullOrEmpty(scene))
            {
                LoadArenaFor(participants, scene);
                return;
            }
            for (int i = 0; i < participants.Count; i++)
            {
                // Without a scene arena, participants cycle through the arena points. With 3
                // points, participant 4 (index 3) takes point 0.
                Transform point = _arenaPoints.Length != 0 ? _arenaPoints[i % _arenaPoints.Length] : transform;
                if (TryGetAvatar(participants[i], out IPlayerAvatar avatar))
                {
                    avatar.ServerTeleport(point.position, point.rotation);
                    _inArena.Add(participants[i]);
                }
            }
        }

        /// <summary>Игроки туда, откуда взяли, — на площадку комнаты.</summary>
        private void ReturnFromArena()
        {
            // Everyone in the arena is spread around the return point by their index in the list.
            for (int i = 0; i < _inArena.Count; i++)
            {
                SendBack(_inArena[i], i, _inArena.Count);
            }
            // сцену снимаем и с тех, кто ещё не доехал
            var leavers = new List<int>(_inArena);
            leavers.AddRange(_arriving);
            UnloadArenaFor(leavers);
            _inArena.Clear();
            _arriving.Clear();
        }

        /// <summary>
        /// После итогов новый отсчёт: не попавшие в новый состав уходят с
        /// арены на площадку комнаты.
        /// </summary>
        private void ReturnNonParticipantsFromArena()
        {
            // Goes backwards because RemoveAt happens inside the loop. Each non-participant is
            // returned alone (count 1), so nobody gets a spread offset.
            for (int i = _inArena.Count - 1; i >= 0; i--)
            {
                int clientId = _inArena[i];
                if (_machine.IsParticipant(clientId)) continue;
                SendBack(clientId, i, 1);
                // сцена выгружается вручную (AutomaticallyUnload выключен)
                UnloadArenaFor(new List<int> { clientId });
                _inArena.RemoveAt(i);
            }
        }

        private void SendBack(int clientId, int index, int count)
        {
            // The room decides the return spot first. The ring around _returnPoint is only the
            // fallback.
            if (_room != null && _room.ServerReturn(clientId, index)) return;
            if (!TryGetAvatar(clientId, out IPlayerAvatar avatar)) return;
            // по кругу вокруг точки возвращения
            Transform point = _returnPoint != null ? _returnPoint : transform;
            // Spreads count players evenly on a circle. With count 4 and index 1, the angle is
            // π/2, which gives an offset of (0, 0, spread). A single player (count 1) gets a zero
            // offset and lands exactly on the point.
            float angle = index * Mathf.PI * 2f / Mathf.Max(1, count);
            Vector3 offset = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (count > 1 ? _returnSpread : 0f);
            avatar.ServerTeleport(point.position + offset, point.rotation);
        }

        /// <summary>Аватар клиента или null, если его ещё нет.</summary>
        private IPlayerAvatar AvatarOf(int clientId)
        {
            return TryGetAvatar(clientId, out IPlayerAvatar avatar) ? avatar : null;
        }

        /// <summary>Пересчитывает синхронизированный список лучших — только если счёт менялся.</summary>
        private void RebuildRanking()
        {
            // _scores.Version guards the rebuild. The synced ranking list is only cleared and
            // refilled when a score actually changed, so calling this every frame during Running
            // is cheap.
            if (_rankedVersion == _scores.Version) return;
            _rankedVersion = _scores.Version;
            _scores.BuildRanking(_config.ScoreOrder, NameOf, _rankingBuffer);
            _ranking.Clear();
            foreach (ScoreEntry entry in _rankingBuffer) _ranking.Add(entry);
        }

        private static string NameOf(int clientId)
        {
            return ServiceLocator.TryGet(out PlayerSession session) &&
                   session.TryGet(clientId, out PlayerSessionEntry entry) &&
                   !string.IsNullOrEmpty(entry.Name)
                ? entry.Name
                : $"Игрок #{clientId}";
        }

        private bool TryGetAvatar(int clientId, out IPlayerAvatar avatar)
        {
            avatar = null;
            if (!ServerManager.Clients.TryGetValue(clientId, out NetworkConnection connection) ||
                connection.FirstObject == null)
            {
                return false;
            }
            avatar = connection.FirstObject.GetComponent<IPlayerAvatar>();
            return avatar != null;
        }

        /// <summary>
        /// Only a fully stopped remote connection is handled. Spectating is cleared before leaving,
        /// and ServerLeave also removes the player from the join queue.
        /// </summary>
        private void OnRemoteConnectionState(NetworkConnection connection, RemoteConnectionStateArgs args)
        {
            if (args.ConnectionState != RemoteConnectionState.Stopped) return;
            // отключился: убираем и из зрителей, и из участников
            ServerStopSpectating(connection.ClientId);
            ServerLeave(connection.ClientId);
        }

        private bool Apply(bool changed)
        {
            if (_machine == null) return changed;

            // Signups are announced right after participants sync, so the chat count matches what
            // clients receive in the same frame.
            SyncList(_participants, _machine.Participants);
            AnnounceSignups(); // чат: копится/отменилась запись — по числу участников
            _readyBuffer.Clear();
            foreach (int clientId in _machine.Participants)
            {
                if (_machine.IsReady(clientId)) _readyBuffer.Add(clientId);
            }
            SyncList(_readyPlayers, _readyBuffer);
            SyncList(_rematchVoters, _machine.RematchVoters);
            // The synced ready count is a byte, so values above 255 are clamped to 255.
            byte ready = (byte)Mathf.Min(_machine.ReadyCount, byte.MaxValue);
            if (_readyCount.Value != ready) _readyCount.Value = ready;

            if (_machine.State == ActivityState.Running)
            {
                RebuildRanking(); // живой лидерборд по ходу матча
            }
            return changed;
        }

        /// <summary>
        /// Пишет целевой список в SyncList, только если что-то поменялось
        /// (SyncList считает изменения — лишние срабатывания хэндлеров не нужны).
        /// </summary>
        private static void SyncList(SyncList<int> target, IReadOnlyList<int> source)
        {
            // Compares element by element in order. A reordering counts as a change and rewrites
            // the whole list.
            bool same = target.Count == source.Count;
            for (int i = 0; same && i < source.Count; i++)
            {
                same = target[i] == source[i];
            }
            if (same) return;
            target.Clear();
            foreach (int clientId in source) target.Add(clientId);
        }

        /// <summary>
        /// Если клиент — призрак в идущей активности, отдаём SpectateFeed
        /// список ещё не выбывших участников; иначе снимаем фид этой
        /// активности. Зовётся каждый кадр из LateUpdate.
        /// </summary>
        private void PublishSpectateFeed()
        {
            // The feed lists only participants who are not eliminated. It is shown only to a local
            // ghost while the match runs, and cleared in every other case.
            if (IsNetworkSpawned && IsClientInitialized &&
                _state.Value == ActivityState.Running &&
                IsLocalGhost)
            {
                _feedBuffer.Clear();
                foreach (int clientId in _participants)
                {
                    if (!_eliminated.Contains(clientId)) _feedBuffer.Add(clientId);
                }
                SpectateFeed.Set(this, _feedBuffer);
            }
            else
            {
                SpectateFeed.Clear(this);
            }
        }

        private ActivityState _seenState = ActivityState.Idle;

        private void LateUpdate()
        {
            PublishSpectateFeed();

            // Порядок SyncVar внутри одного пакета не гарантирован: при каждом
            // синке берём текущее _state и реагируем только на новое значение.
            if (!IsNetworkSpawned || !IsClientInitialized)
            {
                _seenState = ActivityState.Idle;
                return;
            }

            ActivityState now = _state.Value;
            if (now == _seenState) return;

            ActivityState previous = _seenState;
            _seenState = now;

            Debug.Log(LogPrefix +
                      $"{ActivityId}: {previous} → {now}" +
                      (previous == ActivityState.Running ? $" ({_stopReason.Value})" : string.Empty));
            // The ranking is logged here and not in OnMachineStateChanged on the server. Clients
            // only know the ranking once the synced list has arrived.
            if (now == ActivityState.Results)
            {
                Debug.Log(LogPrefix + $"{ActivityId}: итоги\n{ActivityBoard.DescribeRanking(_ranking, ScoreFormat)}");
            }

            StateChanged?.Invoke(previous, now);
        }
    }
}
