/*
 * Keeps a byte mask of open doors, one bit per leaf, synced from server to clients, and turns each
 * leaf's pivot about its local Y axis toward its open angle or zero. A client's RequestToggle
 * reaches ToggleRpc on the server, which checks the caller's reach and a per-door cooldown before
 * calling ServerSetDoor. Closing is refused when the leaf's swept box overlaps something outside
 * the vehicle. Update animates the angles on every spawned peer, and on the server it reopens a
 * closing door whose next step would hit something. A refused toggle sends BlockedRpc back to that
 * caller only, so its Prompt shows a blocked message for two seconds.
 */
using System;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

namespace MineRex.Vehicles
{
    /// <summary>
    /// Networked hinged doors on a vehicle. The server owns the open mask and
    /// refuses to close a door into an obstacle. Every peer animates the angles
    /// from the mask, and clients ask the server to toggle a door within reach.
    /// </summary>
    public sealed class VehicleDoors : NetworkBehaviour
    {
        /// <summary>
        /// One hinged leaf, set in the inspector or built in code; its index in _leaves is its bit
        /// in the mask.
        /// </summary>
        [Serializable]
        public sealed class Leaf
        {
            [SerializeField] Transform _pivot;
            [SerializeField] BoxCollider _collider;
            [SerializeField] float _openAngle;
            [SerializeField] string _nameKey;
            public Transform Pivot => _pivot; public BoxCollider Collider => _collider;
            public float OpenAngle => _openAngle; public string NameKey => _nameKey;
            public Leaf(Transform pivot, BoxCollider collider, float openAngle, string nameKey) { _pivot = pivot; _collider = collider; _openAngle = openAngle; _nameKey = nameKey; }
        }
        /// <summary>
        /// The mask is a byte, so only leaves 0 to 7 have a bit that survives the cast in SetBit.
        /// </summary>
        [SerializeField] Leaf[] _leaves = Array.Empty<Leaf>();
        [SerializeField] VehicleDoorsConfig _config;
        public readonly SyncVar<byte> _openMask = new();
        /// <summary>
        /// Reused overlap buffer for Blocked; a query that fills all 32 slots is treated as
        /// blocked.
        /// </summary>
        readonly Collider[] _overlaps = new Collider[32];
        /// <summary>
        /// Per-leaf current angle in degrees, and the server time before which a toggle request for
        /// that leaf is ignored.
        /// </summary>
        float[] _angles, _readyAt;
        Rigidbody _body;
        NetworkObject _networkObject;
        /// <summary>
        /// -1 means no blocked feedback is pending on this peer.
        /// </summary>
        int _feedbackIndex = -1;
        float _feedbackUntil;
        public byte OpenMask => _openMask.Value;
        public int Count => _leaves.Length;
        public Leaf GetLeaf(int index) => _leaves[index];
        public bool IsReady => _networkObject != null && _networkObject.IsSpawned;
        /// <summary>
        /// Out-of-range indices read as closed rather than throwing.
        /// </summary>
        public bool IsOpen(int index) => index >= 0 && index < Count && (_openMask.Value & (1 << index)) != 0;
        /// <summary>
        /// Replaces the leaves and reallocates both per-leaf arrays so their lengths match the new
        /// Count.
        /// </summary>
        public void Configure(VehicleDoorsConfig config, Leaf[] leaves) { _config = config; _leaves = leaves; _angles = new float[Count]; _readyAt = new float[Count]; }
        public override void Awake() { base.Awake(); GetComponents(); }
        public override void OnStartServer() { base.OnStartServer(); ServerResetDoors(); }
        /// <summary>
        /// Snaps pivots to the synced mask so a late-joining client sees doors in place instead of
        /// swinging.
        /// </summary>
        public override void OnStartClient() { base.OnStartClient(); ApplyInstant(); }
        public string Prompt(int index)
        {
            if (index < 0 || index >= Count) return string.Empty;
            // Set by BlockedRpc; the window uses unscaled time, matching the two seconds stored
            // there.
            if (_feedbackIndex == index && Time.unscaledTime < _feedbackUntil) return Core.Loc.T("vehicle.door.blocked");
            return Core.Loc.T(IsOpen(index) ? "vehicle.door.close" : "vehicle.door.open", Core.Loc.T(_leaves[index].NameKey));
        }
        /// <summary>Client request; the server checks reach and cooldown before toggling.</summary>
        public void RequestToggle(int index) => ToggleRpc(index);
        [ServerRpc(RequireOwnership = false)]
        void ToggleRpc(int index, NetworkConnection caller = null)
        {
            // The caller's first object is taken as its avatar; a missing connection, object or
            // invalid leaf drops the request silently.
            if (caller == null || caller.FirstObject == null || !Valid(index)) return;
            Networking.IPlayerAvatar avatar = caller.FirstObject.GetComponent<Networking.IPlayerAvatar>();
            // Reach is measured to the nearest point on the leaf collider; with Reach 3.2, a
            // player 3.5 from the surface is ignored.
            if (avatar == null || Vector3.Distance(_leaves[index].Collider.ClosestPoint(avatar.Position), avatar.Position) > _config.Reach) return;
            if (Time.time < _readyAt[index]) return;
            // The cooldown is spent before the attempt, so a blocked close still waits; with
            // Cooldown 0.45 at time 10 the next try is accepted at 10.45.
            _readyAt[index] = Time.time + _config.Cooldown;
            if (!ServerSetDoor(index, !IsOpen(index))) BlockedRpc(caller, index);
        }
        [Server]
        public bool ServerSetDoor(int index, bool open)
        {
            if (!Valid(index)) return false;
            // Opening is never checked; closing sweeps from the current animated angle down to
            // zero.
            if (!open && Blocked(index, _angles[index], 0f)) return false;
            SetBit(index, open);
            return true;
        }
        [Server]
        public void ServerResetDoors()
        {
            _openMask.Value = 0;
            // Clearing the cooldowns lets every door be toggled at once after a reset.
            if (_readyAt != null) Array.Clear(_readyAt, 0, _readyAt.Length);
            ApplyInstant();
        }
        bool Valid(int index) => _config != null && index >= 0 && index < Count && _leaves[index].Pivot != null && _leaves[index].Collider != null;
        void SetBit(int index, bool open)
        {
            // Example: mask 0b0101 closing index 2 gives 0b0001; opening index 1 gives 0b0111.
            _openMask.Value = open ? (byte)(_openMask.Value | (1 << index)) : (byte)(_openMask.Value & ~(1 << index));
        }
        void ApplyInstant()
        {
            // Count may have changed through Configure since the array was made.
            if (_angles == null || _angles.Length != Count) _angles = new float[Count];
            for (int i = 0; i < Count; i++)
            {
                _angles[i] = IsOpen(i) ? _leaves[i].OpenAngle : 0f;
                if (_leaves[i].Pivot != null) _leaves[i].Pivot.localRotation = Quaternion.Euler(0f, _angles[i], 0f);
            }
        }
        void Update()
        {
            // Waits until the object is spawned so the mask holds a synced value.
            if (!IsReady || _config == null) return;
            for (int i = 0; i < Count; i++)
            {
                float target = IsOpen(i) ? _leaves[i].OpenAngle : 0f;
                // At 140 degrees per second and a 0.02 s frame, the angle moves at most 2.8
                // degrees.
                float next = Mathf.MoveTowards(_angles[i], target, _config.DegreesPerSecond * Time.deltaTime);
                // Only the server checks a closing door still off its frame; if the step would hit
                // something the bit is set open again and the angle is not advanced, so every peer
                // swings it back out.
                if (IsServerInitialized && !IsOpen(i) && Mathf.Abs(_angles[i]) > 0.01f && Blocked(i, _angles[i], next))
                {
                    SetBit(i, true);
                }
                else { _angles[i] = next; _leaves[i].Pivot.localRotation = Quaternion.Euler(0f, next, 0f); }
            }
        }
        bool Blocked(int index, float from, float to)
        {
            // Samples six poses evenly from one angle to the other; from 80 to 0 that is 80, 64,
            // 48, 32, 16 and 0.
            Leaf leaf = _leaves[index];
            Transform parent = leaf.Pivot.parent;
            // The collider's box scaled by the pivot's world scale, rotated about the pivot
            // relative to its parent.
            Vector3 halfExtents = Vector3.Scale(leaf.Collider.size * 0.5f, leaf.Pivot.lossyScale);
            for (int s = 0; s <= 5; s++)
            {
                float angle = Mathf.Lerp(from, to, s / 5f);
                Quaternion rotation = parent.rotation * Quaternion.Euler(0f, angle, 0f);
                int count = Physics.OverlapBoxNonAlloc(parent.TransformPoint(leaf.Pivot.localPosition)
                    + rotation * leaf.Collider.center, halfExtents, _overlaps, rotation, Physics.DefaultRaycastLayers,
                    QueryTriggerInteraction.Ignore);
                // A full buffer may hide unchecked hits, so it counts as blocked.
                if (count == _overlaps.Length) return true;
                for (int i = 0; i < count; i++)
                {
                    Collider other = _overlaps[i];
                    // Colliders in this vehicle's hierarchy or on its own rigidbody are ignored.
                    if (other != null && !other.transform.IsChildOf(transform) && other.attachedRigidbody != _body) return true;
                }
            }
            return false;
        }
        [TargetRpc] void BlockedRpc(NetworkConnection target, int index) { _feedbackIndex = index; _feedbackUntil = Time.unscaledTime + 2f; }
        /// <summary>
        /// Runs in Awake so the per-leaf arrays exist before OnStartServer or OnStartClient use
        /// them.
        /// </summary>
        void GetComponents() { _body = GetComponent<Rigidbody>(); _networkObject = GetComponent<NetworkObject>(); _angles = new float[Count]; _readyAt = new float[Count]; }
    }
}
