/*
 * Server-authoritative seating for child SeatSpot seats, tracked in a synchronized list holding
 * one client id per seat, or NoOne when the seat is empty. A client calls RequestSit, and the
 * server RPC checks bounds, vacancy, that the caller holds no other seat here and that its avatar
 * is in reach, then records the caller and flags its occupant seated. A once-per-second server
 * sweep frees seats whose client or avatar is gone or has drifted past the leash. On clients, each
 * list change reruns RefreshLocal, which poses or stands the local avatar and hooks its
 * ExitRequested event to the stand RPC.
 */
using MineRex.Networking;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

namespace MineRex.Interaction
{
    public sealed class SeatingArea : NetworkBehaviour
    {
        public const int NoOne = -1;

        /// <summary>
        /// Leash is smaller than this, so an avatar whose position stays 3 units from the sit point
        /// passes the sit check but is freed by the next sweep.
        /// </summary>
        private const float SitReach = 3.5f;
        private const float Leash = 2.5f;
        private const float CleanupInterval = 1f;

        /// <summary>
        /// Sorted by SeatSpot.Index in Awake; a spot's array position is the seat number used in
        /// _occupants.
        /// </summary>
        private SeatSpot[] _spots = new SeatSpot[0];

        /// <summary>
        /// Written by the server with one entry per spot, each a client id or NoOne; clients react
        /// to changes through OnChange.
        /// </summary>
        public readonly SyncList<int> _occupants = new SyncList<int>();

        private NetworkObject _networkObject;
        private ISeatOccupant _local;
        /// <summary>
        /// Seat the local client is currently posed in, cached so RefreshLocal acts only when the
        /// synced seat differs.
        /// </summary>
        private int _localSeat = NoOne;
        /// <summary>
        /// Starts at zero, so the first sweep runs on the first server Update after spawning.
        /// </summary>
        private float _cleanupTimer;

        public int SeatCount { get { return _spots.Length; } }
        public int LocalSeat { get { return _localSeat; } }

        private bool IsNetworkSpawned
        {
            get { return _networkObject != null && _networkObject.IsSpawned; }
        }

        /// <summary>
        /// Out-of-range seats, including any seat before the server fills the list, report NoOne
        /// instead of throwing.
        /// </summary>
        public int OccupantOf(int seat)
        {
            return seat >= 0 && seat < _occupants.Count ? _occupants[seat] : NoOne;
        }

        public override void Awake()
        {
            base.Awake();
            _networkObject = GetComponent<NetworkObject>();
            // Includes inactive children; sorting makes seat numbers independent of hierarchy
            // order.
            SeatSpot[] found = GetComponentsInChildren<SeatSpot>(true);
            System.Array.Sort(found, delegate(SeatSpot a, SeatSpot b) { return a.Index.CompareTo(b.Index); });
            _spots = found;
            _occupants.OnChange += OnOccupantsChanged;
        }

        private void OnDestroy()
        {
            _occupants.OnChange -= OnOccupantsChanged;
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            // Clearing before refilling leaves exactly one empty entry per spot on every server
            // start.
            _occupants.Clear();
            for (int i = 0; i < _spots.Length; i++)
            {
                _occupants.Add(NoOne);
            }
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            // Applies any occupancy that was already synced before the client started.
            RefreshLocal();
        }

        public override void OnStopClient()
        {
            base.OnStopClient();
            if (_local != null)
            {
                _local.ExitRequested -= OnExitRequested;
            }
            _local = null;
            _localSeat = NoOne;
        }

        /// <summary>
        /// Client-side pre-check using synced state: refused while unspawned, while the local
        /// client holds a seat here, or when the seat shows an occupant; otherwise the interactor
        /// needs an unseated ISeatOccupant in its parents. ServerSitRpc repeats the authoritative
        /// checks.
        /// </summary>
        public bool CanSit(int seat, GameObject interactor)
        {
            if (!IsNetworkSpawned || _localSeat != NoOne || OccupantOf(seat) != NoOne)
            {
                return false;
            }
            ISeatOccupant occupant = interactor != null ? interactor.GetComponentInParent<ISeatOccupant>() : null;
            return occupant != null && !occupant.IsSeated;
        }

        public bool IsSeated(int clientId)
        {
            return _occupants.Contains(clientId);
        }

        /// <summary>
        /// Only sends the request; the outcome arrives later as a list change that RefreshLocal
        /// applies.
        /// </summary>
        public void RequestSit(int seat)
        {
            ServerSitRpc(seat);
        }

        internal void RequestStandForTests()
        {
            OnExitRequested();
        }

        /// <summary>
        /// RequireOwnership false lets any client call this, and FishNet fills caller with the
        /// sending connection.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void ServerSitRpc(int seat, NetworkConnection caller = null)
        {
            if (caller == null || seat < 0 || seat >= _occupants.Count)
            {
                return;
            }
            // Rejects taken seats and callers already seated elsewhere in this area, so each
            // client holds at most one seat here.
            if (_occupants[seat] != NoOne || _occupants.Contains(caller.ClientId))
            {
                return;
            }
            ISeatOccupant occupant;
            IPlayerAvatar avatar;
            if (!TryGetOccupant(caller.ClientId, out occupant, out avatar))
            {
                return;
            }
            // Reach is measured from the server's view of the avatar to the seat's sit point.
            if (Vector3.Distance(avatar.Position, _spots[seat].SitPoint.position) > SitReach)
            {
                return;
            }
            // The list write replicates to clients, where it drives RefreshLocal.
            _occupants[seat] = caller.ClientId;
            occupant.ServerSetSeated(true);
        }

        [ServerRpc(RequireOwnership = false)]
        private void ServerStandRpc(NetworkConnection caller = null)
        {
            // IndexOf yields -1 for a caller with no seat, so callers who are not seated are
            // ignored.
            int seat = caller != null ? _occupants.IndexOf(caller.ClientId) : NoOne;
            if (seat >= 0)
            {
                FreeSeat(seat);
            }
        }

        private void FreeSeat(int seat)
        {
            // The seat is cleared even when the occupant can no longer be resolved, such as after
            // a disconnect.
            int clientId = _occupants[seat];
            _occupants[seat] = NoOne;
            ISeatOccupant occupant;
            IPlayerAvatar avatar;
            if (TryGetOccupant(clientId, out occupant, out avatar))
            {
                occupant.ServerSetSeated(false);
            }
        }

        /// <summary>
        /// Looks up the client's first network object on the server; succeeds only when it has an
        /// ISeatOccupant in its children and an IPlayerAvatar on itself. Negative ids, including
        /// NoOne, fail at once.
        /// </summary>
        private bool TryGetOccupant(int clientId, out ISeatOccupant occupant, out IPlayerAvatar avatar)
        {
            occupant = null;
            avatar = null;
            NetworkConnection connection;
            if (clientId < 0 || !ServerManager.Clients.TryGetValue(clientId, out connection)
                || connection.FirstObject == null)
            {
                return false;
            }
            occupant = connection.FirstObject.GetComponentInChildren<ISeatOccupant>();
            avatar = connection.FirstObject.GetComponent<IPlayerAvatar>();
            return occupant != null && avatar != null;
        }

        private void Update()
        {
            if (!IsNetworkSpawned || !IsServerInitialized)
            {
                return;
            }
            _cleanupTimer -= Time.deltaTime;
            if (_cleanupTimer > 0f)
            {
                return;
            }
            _cleanupTimer = CleanupInterval;
            for (int seat = 0; seat < _occupants.Count; seat++)
            {
                int clientId = _occupants[seat];
                if (clientId == NoOne)
                {
                    continue;
                }
                ISeatOccupant occupant;
                IPlayerAvatar avatar;
                // Seats whose client is gone or lacks the needed components are freed.
                if (!TryGetOccupant(clientId, out occupant, out avatar))
                {
                    FreeSeat(seat);
                    continue;
                }
                // A seated avatar more than 2.5 units from the sit point loses the seat.
                if (Vector3.Distance(avatar.Position, _spots[seat].SitPoint.position) > Leash)
                {
                    FreeSeat(seat);
                }
            }
        }

        private void OnOccupantsChanged(SyncListOperation op, int index, int previous, int next, bool asServer)
        {
            // Server-side callbacks are skipped; only the client view repositions the local
            // avatar.
            if (!asServer)
            {
                RefreshLocal();
            }
        }

        private void RefreshLocal()
        {
            if (!IsClientInitialized || ClientManager.Connection == null)
            {
                return;
            }
            int clientId = ClientManager.Connection.ClientId;
            // IndexOf returns -1 when this client has no seat, which equals NoOne, so an unseated
            // client matches an empty cache and returns early.
            int seat = _occupants.IndexOf(clientId);
            if (seat == _localSeat)
            {
                return;
            }
            // Leaving the previous seat: unhook the exit event and, if the avatar still sits,
            // stand it at that seat's exit point.
            if (_localSeat != NoOne && _local != null)
            {
                _local.ExitRequested -= OnExitRequested;
                if (_local.IsSeated)
                {
                    _local.StandLocal(_spots[_localSeat].ExitPoint.position);
                }
            }
            _localSeat = seat;
            if (seat == NoOne)
            {
                _local = null;
                return;
            }
            NetworkObject player = ClientManager.Connection.FirstObject;
            // If no occupant is found, _localSeat still records the seat, but nothing is posed or
            // subscribed.
            _local = player != null ? player.GetComponentInChildren<ISeatOccupant>() : null;
            if (_local == null)
            {
                return;
            }
            _local.SitPoseLocal(_spots[seat].SitPoint);
            _local.ExitRequested += OnExitRequested;
        }

        /// <summary>
        /// Raised by the local avatar; the server frees the seat, and the resulting list change
        /// stands the avatar through RefreshLocal.
        /// </summary>
        private void OnExitRequested()
        {
            ServerStandRpc();
        }
    }
}
