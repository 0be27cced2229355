/*
 * Tracks players in one activity room on the server and moves them between the hub and the room's
 * network scene. A player asks to enter through RequestEnter or ServerEnter. The server loads the
 * room scene for that client and queues them in the arrivals list. On each frame, PlaceArrivals
 * moves a player to an arena start pose once their scene has loaded. Every PollInterval, Poll
 * drops players who have walked out of the radius and adds recruiting-phase players to this room's
 * runner. Drop is where occupancy is cleared and the client's copy of the scene is unloaded.
 */
using System.Collections.Generic;
using MineRex.Networking;
using FishNet.Connection;
using FishNet.Managing.Scened;
using FishNet.Object;
using FishNet.Transporting;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MineRex.Activities
{
    /// <summary>
    /// Activity room as a separate network scene. It loads <see cref="_roomScene"/> for each player
    /// who enters and places them at the start poses of the room's <see cref="ActivityArena"/>.
    /// Players who leave the room's radius get the scene unloaded again.
    ///
    /// Each room scene has its own <see cref="ActivityRunner"/>, and a player takes part in one game
    /// at a time, so lookups here are scoped to this room's scene.
    /// </summary>
    public sealed class ActivityRoom : NetworkBehaviour
    {
        /// <summary>
        /// Seconds PlaceArrivals waits for a client's room scene to load before it stops trying to
        /// place them.
        /// </summary>
        private const float LoadTimeout = 20f;
        private const float PollInterval = 0.25f;
        /// <summary>
        /// Used as the cooldown after ServerReturn before auto-join, and as the pause after the
        /// runner enters Idle before anyone is joined again.
        /// </summary>
        private const float RejoinDelay = 1.5f;
        /// <summary>
        /// Seconds after placement during which a player found outside the radius is kept rather
        /// than dropped.
        /// </summary>
        private const float ArrivalGrace = 12f;

        [Tooltip("Сцена комнаты (из Build Settings)")]
        [SerializeField] private string _roomScene = string.Empty;
        /// <summary>
        /// Measured from the arena's position when the arena is found, otherwise from this object's
        /// position.
        /// </summary>
        [Tooltip("Дальше этого от центра комнаты — игрок ушёл из неё (его увела другая игра), м")]
        [SerializeField, Min(1f)] private float _radius = 20f;

        /// <summary>
        /// Clients whose scene load was requested but who have not been placed yet; _arrivingSince
        /// holds when each request was made.
        /// </summary>
        private readonly List<int> _arriving = new();
        private readonly Dictionary<int, float> _arrivingSince = new();
        /// <summary>
        /// Placement order matters: the count at arrival time picks the spawn pose index.
        /// </summary>
        private readonly List<int> _inRoom = new();
        private readonly Dictionary<int, float> _joinAfter = new();
        /// <summary>
        /// Set when a player is placed; removed once Poll sees them inside the radius, so the grace
        /// applies only right after placement.
        /// </summary>
        private readonly Dictionary<int, float> _placedAt = new();

        private ActivityRunner _runner;
        private float _pollTimer;
        /// <summary>
        /// Runner state from the last frame, plus the time it last changed; used by the freshStart
        /// check in Poll.
        /// </summary>
        private ActivityState _seenState;
        private float _seenSince;

        /// <summary>Сцена этой комнаты.</summary>
        public string RoomScene => _roomScene;

        /// <summary>Игра этой комнаты.</summary>
        public ActivityRunner Runner => _runner != null ? _runner : _runner = GetComponent<ActivityRunner>();

        /// <summary>Кого комната на сервере считает своими.</summary>
        public IReadOnlyList<int> ServerOccupants => _inRoom;

        /// <summary>Задаётся до спавна.</summary>
        public void Configure(string roomScene, float radius)
        {
            _roomScene = roomScene;
            _radius = radius;
        }

        #region Scene lookup

        /// <summary>
        /// Static registry of enabled rooms, kept by OnEnable and OnDisable; TryFind returns the
        /// first room whose scene name matches.
        /// </summary>
        private static readonly List<ActivityRoom> Instances = new();

        /// <summary>Комната в сцене (у клиента — когда её сцена уже загрузилась).</summary>
        public static bool TryFind(string sceneName, out ActivityRoom room)
        {
            foreach (var candidate in Instances)
            {
                // Destroyed entries compare equal to null under Unity's overloaded equality and
                // are skipped.
                if (candidate != null && candidate._roomScene == sceneName)
                {
                    room = candidate;
                    return true;
                }
            }

            room = null;
            return false;
        }

        /// <summary>Игра этой комнаты; null у клиента, пока её сцена не загрузилась.</summary>
        public static ActivityRunner RunnerIn(string sceneName) => TryFind(sceneName, out var room) ? room.Runner : null;

        private void OnEnable() => Instances.Add(this);
        private void OnDisable() => Instances.Remove(this);

        #endregion

        #region Server — lifecycle

        public override void OnStartServer()
        {
            base.OnStartServer();
            // Disconnections are watched so that departed clients leave the occupancy lists.
            ServerManager.OnRemoteConnectionState += OnRemoteConnectionState;
            if (!string.IsNullOrEmpty(_roomScene))
            {
                // Loads the room scene on the server without any client, so it exists before
                // anyone enters.
                SceneManager.LoadConnectionScenes(RoomLoadData());
                Debug.Log($"[Activity] {name}: комната — сцена {_roomScene}.");
            }
        }

        public override void OnStopServer()
        {
            base.OnStopServer();
            // ServerManager may already be gone during shutdown, so the handler is only removed
            // when it is still present.
            if (ServerManager != null)
            {
                ServerManager.OnRemoteConnectionState -= OnRemoteConnectionState;
            }

            _arriving.Clear();
            _arrivingSince.Clear();
            _inRoom.Clear();
            _joinAfter.Clear();
            _placedAt.Clear();
        }

        /// <summary>
        /// AutomaticallyUnload false keeps the scene loaded on the server when its last client
        /// leaves.
        /// </summary>
        private SceneLoadData RoomLoadData() => new(_roomScene) { Options = { AutomaticallyUnload = false } };

        #endregion

        #region Server — entering

        /// <summary>Дверь: попросить сервер впустить в комнату.</summary>
        public void RequestEnter() => ServerEnterRpc();

        /// <summary>Дверь: выйти из комнаты в хаб.</summary>
        public void RequestExit() => ServerExitRpc();

        /// <summary>
        /// RequireOwnership is false so any client can use the door; FishNet fills caller with the
        /// sender's connection.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void ServerEnterRpc(NetworkConnection caller = null)
        {
            if (caller != null)
            {
                ServerEnter(caller.ClientId);
            }
        }

        [ServerRpc(RequireOwnership = false)]
        private void ServerExitRpc(NetworkConnection caller = null)
        {
            if (caller != null)
            {
                ServerExit(caller.ClientId);
            }
        }

        /// <summary>Серверный вход в комнату: грузит игроку сцену комнаты, если он не занят в другой игре.</summary>
        [Server]
        public bool ServerEnter(int clientId)
        {
            // Refuses when no scene is set, the client is already inside or on the way, or the
            // client id is not connected.
            if (string.IsNullOrEmpty(_roomScene) || _inRoom.Contains(clientId) || _arriving.Contains(clientId)
                || !ServerManager.Clients.TryGetValue(clientId, out var connection))
            {
                return false;
            }

            // A player who is committed to another room's game (a participant there that is no
            // longer recruiting) cannot enter.
            foreach (var other in ActivityRunner.All)
            {
                if (other != Runner && other.IsServerInitialized && other.IsParticipant(clientId) && !other.IsRecruiting)
                {
                    return false;
                }
            }

            // Only the load is started here; teleporting happens later in PlaceArrivals once the
            // client reports the scene.
            _arriving.Add(clientId);
            _arrivingSince[clientId] = Time.time;
            SceneManager.LoadConnectionScenes(connection, RoomLoadData());
            Debug.Log($"[Activity] {string.Format("{0}: игрок #{1} входит в комнату.", Runner.ActivityId, clientId)}");
            return true;
        }

        /// <summary>Серверный выход из комнаты в хаб (не во время матча).</summary>
        [Server]
        public bool ServerExit(int clientId)
        {
            var runner = Runner;
            // Participants cannot leave while the match is Running or showing Results;
            // non-participants can always leave.
            var starting = runner.State == ActivityState.Running || runner.State == ActivityState.Results;
            if (!_inRoom.Contains(clientId) || (runner.IsParticipant(clientId) && starting))
            {
                return false;
            }

            if (runner.IsParticipant(clientId))
            {
                runner.ServerLeave(clientId);
            }

            if (TryGetAvatar(clientId, out var avatar))
            {
                // Goes to the runner's ReturnPoint when one is set, otherwise to this room object
                // in the hub.
                var target = runner.ReturnPoint != null ? runner.ReturnPoint : transform;
                avatar.ServerTeleport(target.position, target.rotation);
            }

            // Clears every tracking entry and unloads the room scene for this client.
            Drop(clientId);
            Debug.Log($"[Activity] {string.Format("{0}: игрок #{1} вышел из комнаты в хаб.", runner.ActivityId, clientId)}");
            return true;
        }

        /// <summary>Вернуть игрока на стартовую позицию комнаты с заданным номером.</summary>
        [Server]
        public bool ServerReturn(int clientId, int index)
        {
            if (!_inRoom.Contains(clientId) || !ActivityArena.TryFind(_roomScene, out var arena)
                || !TryGetAvatar(clientId, out var avatar))
            {
                return false;
            }

            // The caller's index chooses the pose; RejoinDelay then stops Poll from auto-joining
            // the player straight away.
            var pose = arena.SpawnPose(index);
            avatar.ServerTeleport(pose.position, pose.rotation);
            _joinAfter[clientId] = Time.time + RejoinDelay;
            _placedAt[clientId] = Time.time;
            return true;
        }

        #endregion

        #region Server — polling

        private void Update()
        {
            // Runs only on the server once the runner is spawned; clients do nothing here.
            if (Runner == null || !Runner.IsNetworkSpawned || !IsServerInitialized)
            {
                return;
            }

            // Arrivals are checked every frame so a player is placed as soon as the scene appears,
            // while Poll is throttled.
            PlaceArrivals();

            if (Runner.State != _seenState)
            {
                _seenState = Runner.State;
                _seenSince = Time.time;
            }

            _pollTimer += Time.deltaTime;
            if (_pollTimer < PollInterval)
            {
                return;
            }

            _pollTimer = 0f;
            Poll();
        }

        /// <summary>Загрузилась сцена комнаты у игрока → ставим его на стартовую позицию;
        /// не загрузилась за <see cref="LoadTimeout"/> — перестаём ждать.</summary>
        private void PlaceArrivals()
        {
            // Iterates backwards because entries are removed during the loop.
            for (var i = _arriving.Count - 1; i >= 0; i--)
            {
                var clientId = _arriving[i];
                if (!ServerManager.Clients.TryGetValue(clientId, out var connection))
                {
                    _arriving.RemoveAt(i);
                    continue;
                }

                // Placement needs three things together: the client has the scene, the arena is
                // registered, and the avatar exists.
                if (HasScene(connection, _roomScene) && ActivityArena.TryFind(_roomScene, out var arena)
                    && TryGetAvatar(clientId, out var avatar))
                {
                    // The index is the count before adding, so with two players already inside,
                    // the third gets SpawnPose(2).
                    var pose = arena.SpawnPose(_inRoom.Count);
                    avatar.ServerTeleport(pose.position, pose.rotation);
                    _inRoom.Add(clientId);
                    _placedAt[clientId] = Time.time;
                    _arriving.RemoveAt(i);
                }
                else if (Time.time - _arrivingSince[clientId] > LoadTimeout)
                {
                    Debug.LogWarning($"[Activity] {string.Format("{0}: у игрока #{1} не загрузилась комната {2}.", Runner.ActivityId, clientId, _roomScene)}", this);
                    _arriving.RemoveAt(i);
                }
            }
        }

        private void Poll()
        {
            var runner = Runner;
            var roomCenter = ActivityArena.TryFind(_roomScene, out var arena) ? arena.transform.position : transform.position;

            for (var i = _inRoom.Count - 1; i >= 0; i--)
            {
                var clientId = _inRoom[i];
                if (!TryGetAvatar(clientId, out var avatar))
                {
                    _inRoom.RemoveAt(i);
                    continue;
                }

                // Players in an active match or watching as spectators are left alone, even when
                // they are far from the room.
                if ((runner.IsParticipant(clientId) && runner.State != ActivityState.Idle && runner.State != ActivityState.Lobby)
                    || runner.IsSpectator(clientId))
                {
                    continue;
                }

                if (Vector3.Distance(avatar.Position, roomCenter) > _radius)
                {
                    // Example: placed at t=100 and found outside at t=105, the player is kept; at
                    // t=112 or later they are dropped. A player with no placement time is dropped
                    // at once.
                    if (!_placedAt.TryGetValue(clientId, out var placedAt) || Time.time - placedAt >= ArrivalGrace)
                    {
                        Drop(clientId);
                    }

                    continue;
                }

                // Once the player is seen inside, the grace ends, so a later walk-out drops them
                // at the next poll.
                _placedAt.Remove(clientId);

                // cooling covers the RejoinDelay set by ServerReturn. freshStart is true for
                // RejoinDelay seconds after the runner switches to Idle; for example, Idle at t=50
                // blocks auto-join until t=51.5.
                var cooling = _joinAfter.TryGetValue(clientId, out var joinAfter) && Time.time < joinAfter;
                var freshStart = runner.State == ActivityState.Idle && Time.time - _seenSince < RejoinDelay;

                // Auto-join happens only while the runner recruits and the player is in no other
                // room's game.
                if (!cooling && !freshStart && runner.IsRecruiting && !runner.IsParticipant(clientId) && !InOtherGame(clientId))
                {
                    runner.ServerJoinFromMenu(clientId);
                }
            }
        }

        /// <summary>Участвует ли он в другой игре (другой комнаты).</summary>
        private bool InOtherGame(int clientId)
        {
            // Unlike the check in ServerEnter, this ignores IsRecruiting: any participation in
            // another server runner counts.
            foreach (var runner in ActivityRunner.All)
            {
                if (runner != Runner && runner.IsServerInitialized && runner.IsParticipant(clientId))
                {
                    return true;
                }
            }

            return false;
        }

        #endregion

        #region Server — helpers

        private void Drop(int clientId)
        {
            _inRoom.Remove(clientId);
            _arriving.Remove(clientId);
            _joinAfter.Remove(clientId);
            _placedAt.Remove(clientId);

            // Unloads only when the client still has the scene; KeepUnused leaves the server's
            // copy loaded for later entrants.
            if (ServerManager.Clients.TryGetValue(clientId, out var connection) && HasScene(connection, _roomScene))
            {
                var unloadData = new SceneUnloadData(_roomScene);
                unloadData.Options.Mode = UnloadOptions.ServerUnloadMode.KeepUnused;
                SceneManager.UnloadConnectionScenes(connection, unloadData);
            }
        }

        private void OnRemoteConnectionState(NetworkConnection connection, RemoteConnectionStateArgs args)
        {
            // Only occupancy and arrival lists are cleared here; timing entries for the id remain
            // until Drop or OnStopServer.
            if (args.ConnectionState == FishNet.Transporting.RemoteConnectionState.Stopped)
            {
                _inRoom.Remove(connection.ClientId);
                _arriving.Remove(connection.ClientId);
            }
        }

        private static bool HasScene(NetworkConnection connection, string sceneName)
        {
            // Matching is by scene name only.
            foreach (var scene in connection.Scenes)
            {
                if (scene.name == sceneName)
                {
                    return true;
                }
            }

            return false;
        }

        private bool TryGetAvatar(int clientId, out IPlayerAvatar avatar)
        {
            avatar = null;
            // The connection's first spawned object is taken to carry the player's IPlayerAvatar
            // component.
            if (!ServerManager.Clients.TryGetValue(clientId, out var connection) || connection.FirstObject == null)
            {
                return false;
            }

            avatar = connection.FirstObject.GetComponent<IPlayerAvatar>();
            return avatar != null;
        }

        #endregion
    }
}
