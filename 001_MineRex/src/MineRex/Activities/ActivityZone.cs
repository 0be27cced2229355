/*
 * On the server, this periodically checks which connected players' avatars stand inside the box
 * and turns entries and exits into ServerJoin and ServerLeave calls on the runner. The roster is
 * only touched while the runner is Idle, Lobby or Countdown; during a run or results, presence is
 * still tracked, but nothing is sent. The inside set carries over between polls and is reset while
 * the runner is not spawned on the server.
 */
using System.Collections.Generic;
using MineRex.Networking;
using FishNet.Connection;
using UnityEngine;

namespace MineRex.Activities
{
    /// <summary>
    /// Зона активности. Сервер периодически проверяет, кто из игроков внутри бокса,
    /// и подаёт составы раннеру.
    /// </summary>
    [RequireComponent(typeof(BoxCollider))]
    public sealed class ActivityZone : MonoBehaviour
    {
        /// <summary>
        /// Seconds between polls; the inspector keeps it at 0.05 or more.
        /// </summary>
        [Tooltip("Как часто сервер проверяет, кто в зоне, с")]
        [SerializeField, Min(0.05f)] private float _pollInterval = 0.25f;

        [SerializeField] private ActivityRunner _runner;

        /// <summary>
        /// Client ids found inside on the previous poll, used to detect entries and exits.
        /// </summary>
        private readonly HashSet<int> _inside = new HashSet<int>();
        private readonly List<int> _left = new List<int>();
        private BoxCollider _box;
        private FishNet.Managing.NetworkManager _manager;
        private float _pollTimer;

        /// <summary>Раннер, которым управляет зона.</summary>
        public ActivityRunner Runner => _runner;

        public bool Contains(Vector3 position)
        {
            // The check works in the transform's local space, so the zone's rotation and scale are
            // honoured without querying collider bounds.
            var local = transform.InverseTransformPoint(position) - _box.center;
            var half = _box.size * 0.5f;
            return Mathf.Abs(local.x) <= half.x &&
                   Mathf.Abs(local.z) <= half.z &&
                   Mathf.Abs(local.y) <= half.y;
        }

        private void Awake()
        {
            _box = GetComponent<BoxCollider>();
            // Presence is decided by Contains, not by trigger callbacks; as a trigger the box does
            // not block movement.
            _box.isTrigger = true;
            if (_runner == null)
            {
                Debug.LogError($"[Activity] {name}: у зоны не задан ActivityRunner.", this);
                // A disabled component gets no Update, so the code after this can use _runner
                // without null checks.
                enabled = false;
            }
        }

        private void Update()
        {
            if (!_runner.IsNetworkSpawned || !_runner.IsServerInitialized)
            {
                // Once the server is up again, everyone standing inside counts as a fresh entry
                // and is joined.
                _inside.Clear(); // после переподключения считаем заново
                return;
            }
            _pollTimer += Time.deltaTime;
            if (_pollTimer < _pollInterval)
            {
                return;
            }
            // Resetting to zero rather than subtracting drops any overshoot, so the real interval
            // can run slightly longer than configured.
            _pollTimer = 0f;
            Poll();
        }

        private void Poll()
        {
            if (_manager == null)
            {
                _manager = _runner.NetworkManager;
            }
            bool inLobby = _runner.State == ActivityState.Idle ||
                           _runner.State == ActivityState.Lobby ||
                           _runner.State == ActivityState.Countdown;

            _left.Clear();
            // Everyone previously inside starts out presumed gone; each avatar found inside is
            // struck off below.
            _left.AddRange(_inside);

            foreach (NetworkConnection connection in _manager.ServerManager.Clients.Values)
            {
                var first = connection.FirstObject;
                var avatar = first != null ? first.GetComponent<IPlayerAvatar>() : null;
                // A connection without a first object or an IPlayerAvatar counts as outside.
                if (avatar == null || !Contains(avatar.Position))
                {
                    continue;
                }
                _left.Remove(connection.ClientId);
                bool enteredNow = _inside.Add(connection.ClientId);

                // Кто всё ещё в зоне, но уже не участник, снова подаётся на вход.
                if ((enteredNow || !_runner.IsParticipant(connection.ClientId)) && inLobby)
                {
                    _runner.ServerJoin(connection.ClientId);
                }
            }

            foreach (int clientId in _left)
            {
                _inside.Remove(clientId);
                // Exits during Running or Results are only forgotten here; the runner is not told.
                if (inLobby)
                {
                    _runner.ServerLeave(clientId);
                }
            }
        }
    }
}
