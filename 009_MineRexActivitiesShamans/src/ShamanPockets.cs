/*
 * Lets a local player keep up to three small items in pockets, one of which is always the hand.
 * Switching slots sends the held item to the server, which parks it far off, makes it kinematic
 * and records it in the synced `_entries` list. Every client then hides pocketed props and stops
 * held ones. Taking an item out asks the server to drop it just in front of the player. The client
 * remembers the wanted prop and grabs it locally once the server has unparked it within reach.
 */
using System.Collections.Generic;
using System.Linq;
using MineRex.Core;
using MineRex.Interaction;
using MineRex.Networking;
using FishNet;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Object.Synchronizing;
using UnityEngine;

namespace MineRex.Activities.Shamans
{
    /// <summary>
    /// Три кармана игрока.
    /// Спрятанный предмет пропадает у всех и возвращается только в руку.
    /// </summary>
    public sealed class ShamanPockets : NetworkBehaviour
    {
        /// <summary>
        /// Slot indices run 0 to 2; the selected slot stands for the hand rather than a stored
        /// pocket.
        /// </summary>
        public const int Slots = 3;
        /// <summary>
        /// Checked on the server when pocketing and on the client before the delayed grab.
        /// </summary>
        private const float ReachDistance = 4f;
        private const float GrabWaitSeconds = 3f;

        /// <summary>
        /// Offset from the location root where pocketed props are parked, far below and away from
        /// play.
        /// </summary>
        private static readonly Vector3 ParkOffset = new Vector3(0f, -30f, 400f);

        /// <summary>
        /// Server-written, synced to all clients; `Prop` is an index into `_game.Props`, and at
        /// most one entry is kept per client and slot.
        /// </summary>
        public readonly SyncList<ShamanPocketEntry> _entries = new();
        /// <summary>
        /// Props this client has already hidden, so `ApplyVisibility` only acts when a prop changes
        /// state.
        /// </summary>
        private readonly HashSet<ShamanProp> _hidden = new();

        /// <summary>
        /// Prop index this client is waiting to grab after a take request; -1 means none.
        /// </summary>
        private int _pendingGrab = -1;
        /// <summary>
        /// Renderers that were enabled at the moment of hiding, so the same ones are turned back on
        /// and any that were off stay off.
        /// </summary>
        private readonly Dictionary<ShamanProp, Renderer[]> _visibleBeforePocket = new();

        private ShamanActivity _game;
        private ActivityRunner _runner;
        private int _selected;
        private float _pendingSince;

        public int Selected => _selected;

        public override void Awake()
        {
            base.Awake();
            _game = GetComponent<ShamanActivity>();
            _runner = GetComponent<ActivityRunner>();
        }

        /// <summary>
        /// True if any player's entry, not only the local one's, holds this prop.
        /// </summary>
        public bool IsPocketed(ShamanProp prop)
        {
            int index = IndexOf(prop);
            if (index < 0) return false;
            foreach (ShamanPocketEntry entry in _entries)
                if (entry.Prop == index) return true;
            return false;
        }

        /// <summary>Предмет в слоте (в выбранном — тот, что в руке). Для HUD карманов.</summary>
        public ShamanProp SlotItem(int slot)
        {
            // The selected slot is the hand, so it reports whatever the local grabber holds.
            if (slot == _selected) return HeldProp(LocalGrabber());
            int ownerId = LocalClientId;
            foreach (ShamanPocketEntry entry in _entries)
                if (entry.ClientId == ownerId && entry.Slot == slot)
                    return PropAt(entry.Prop);
            return null;
        }

        public void SelectSlot(int slot)
        {
            // Reselecting the current slot does nothing, so holding an item and pressing its slot
            // never pockets it.
            if (slot < 0 || slot >= Slots || slot == _selected || !CanUse) return;

            PropGrabber grabber = LocalGrabber();

            if (grabber != null && grabber.IsHolding)
            {
                ShamanProp held = HeldProp(grabber);
                if (held == null) return;
                if (held.IsHeavy)
                {
                    _game.LocalToast("shaman.slots.heavy");
                    return;
                }
                // Stores the held item in the old slot before the selection moves; heavy items
                // block the switch.
                ServerPocketRpc((byte)IndexOf(held), (byte)_selected);
            }

            _selected = slot;

            // If the new slot is filled, the local player asks the server to hand it over and
            // remembers which prop to grab.
            foreach (ShamanPocketEntry entry in _entries)
            {
                if (entry.ClientId != LocalClientId || entry.Slot != slot) continue;
                _pendingGrab = entry.Prop;
                _pendingSince = Time.time;
                ServerTakeRpc((byte)slot);
                return;
            }
        }

        /// <summary>
        /// Pockets work only for a local participant while the activity is running.
        /// </summary>
        private bool CanUse => _game != null && _runner != null &&
            _runner.IsNetworkSpawned && _runner.IsLocalParticipant &&
            _runner.State == ActivityState.Running;

        private int LocalClientId => _runner != null ? _runner.LocalClientId : -1;

        private PropGrabber LocalGrabber()
        {
            if (_runner == null || !_runner.IsNetworkSpawned || ClientManager == null ||
                ClientManager.Connection == null) return null;
            // The connection's first object is taken as the player's character.
            NetworkObject character = ClientManager.Connection.FirstObject;
            return character != null ? character.GetComponentInChildren<PropGrabber>() : null;
        }

        private static ShamanProp HeldProp(PropGrabber grabber)
        {
            return grabber != null && grabber.Held != null
                ? grabber.Held.GetComponent<ShamanProp>() : null;
        }

        private void Update()
        {
            if (_runner == null || !_runner.IsNetworkSpawned) return;

            // Runs on every client so hidden state follows the synced entries.
            ApplyVisibility();

            PropGrabber grabber = LocalGrabber();
            ShamanProp held = HeldProp(grabber);
            // Makes the local player let go of anything that has just been pocketed.
            if (held != null && IsPocketed(held)) grabber.Release();

            if (IsServerInitialized) KeepParked();

            // Outside the running state the selection goes back to slot 0 and any pending grab is
            // dropped.
            if (_runner.State != ActivityState.Running) { _selected = 0; _pendingGrab = -1; return; }
            TryGrabPending();
        }

        private void TryGrabPending()
        {
            if (_pendingGrab < 0) return;
            ShamanProp prop = PropAt(_pendingGrab);
            PropGrabber grabber = LocalGrabber();

            // Gives up after 3 seconds, or when the prop or grabber is gone.
            if (prop == null || grabber == null || Time.time - _pendingSince > GrabWaitSeconds)
            {
                _pendingGrab = -1;
                return;
            }
            // Waits, without clearing the request, until the synced entry is removed, the hand is
            // free and the prop has been unparked within 4 units.
            if (IsPocketed(prop) || grabber.IsHolding ||
                Vector3.Distance(prop.transform.position, grabber.transform.position) > ReachDistance) return;

            _pendingGrab = -1;
            if (prop.TryGetComponent(out GrabbableProp grabbable))
            {
                var ctx = new InteractionContext(grabber.gameObject, prop.transform.position);
                if (grabbable.CanInteract(ctx)) grabbable.Interact(ctx);
            }
        }

        /// <summary>Спрятанный предмет не рисуется и не ловит коллизий.</summary>
        private void ApplyVisibility()
        {
            IReadOnlyList<ShamanProp> props = _game.Props;
            if (props == null) return;
            foreach (ShamanProp prop in props)
            {
                if (prop == null) continue;
                bool hide = IsPocketed(prop);
                if (hide == _hidden.Contains(prop)) continue;

                if (hide)
                {
                    _hidden.Add(prop);
                    // Snapshot taken before renderers are turned off.
                    _visibleBeforePocket[prop] = prop.GetComponentsInChildren<Renderer>(true)
                        .Where(r => r.enabled).ToArray();
                }
                else
                {
                    _hidden.Remove(prop);
                }

                _visibleBeforePocket.TryGetValue(prop, out Renderer[] rs);
                foreach (Renderer r in prop.GetComponentsInChildren<Renderer>(true))
                    r.enabled = !hide && rs != null && rs.Contains(r);
                if (!hide) _visibleBeforePocket.Remove(prop);

                // Colliders are switched off too, so a parked prop collides with nothing.
                foreach (Collider c in prop.GetComponentsInChildren<Collider>(true))
                    c.enabled = !hide;
            }
        }

        [ServerRpc(RequireOwnership = false)]
        private void ServerPocketRpc(byte propIndex, byte slot, NetworkConnection caller = null)
        {
            ShamanProp prop = PropAt(propIndex);
            // Only non-heavy van equipment can be pocketed, only while the case runs, and only by
            // a participant.
            if (caller == null || prop == null || !prop.IsVanEquipment || prop.IsHeavy) return;
            if (slot >= Slots || !_game.IsCaseRunning || !_runner.IsParticipant(caller.ClientId)) return;
            // Rejects a prop already in any pocket and a slot this caller has already filled.
            if (IsPocketed(prop) || HasEntry(caller.ClientId, slot)) return;
            if (!TryGetAvatar(caller, out var avatar)) return;

            // The server checks reach from the caller's avatar itself, whatever the client already
            // checked.
            if (Vector3.Distance(avatar.Position, prop.transform.position) > ReachDistance) return;

            // Moves the prop to its park spot through the networked prop, then freezes it.
            if (prop.Network != null) prop.Network.ServerRestore(ParkOf(prop, propIndex), prop.transform.rotation);
            prop.Body.isKinematic = true;
            _entries.Add(new ShamanPocketEntry { ClientId = caller.ClientId, Slot = slot, Prop = propIndex });
        }

        private Vector3 ParkOf(ShamanProp prop, int propIndex)
        {
            Transform root = _game.LocationRoot;
            Vector3 anchor = root != null ? root.position : prop.transform.position;
            // Each prop index gets its own spot 2 units apart; index 3 gives anchor plus (6, -30,
            // 400).
            return anchor + ParkOffset + Vector3.right * (propIndex * 2f);
        }

        /// <summary>Пока предмет в кармане, любое движение возвращает его на место.</summary>
        private void KeepParked()
        {
            foreach (ShamanPocketEntry entry in _entries)
            {
                ShamanProp prop = PropAt(entry.Prop);
                if (prop == null) continue;
                Vector3 park = ParkOf(prop, entry.Prop);
                // Props within 0.5 units of their spot (0.25 squared) that are still kinematic are
                // left alone; anything else is pulled back.
                if (prop.Body.isKinematic && (prop.transform.position - park).sqrMagnitude <= 0.25f) continue;
                prop.Body.isKinematic = true;
                prop.Body.position = park;
                prop.transform.position = park;
            }
        }

        [ServerRpc(RequireOwnership = false)]
        private void ServerTakeRpc(byte slot, NetworkConnection caller = null)
        {
            if (caller == null || !TryGetAvatar(caller, out var avatar)) return;

            for (int i = 0; i < _entries.Count; i++)
            {
                ShamanPocketEntry entry = _entries[i];
                if (entry.ClientId != caller.ClientId || entry.Slot != slot) continue;
                // The entry is removed before the prop moves; once synced, the client's pending
                // grab can go ahead.
                _entries.RemoveAt(i);

                Vector3 forward = caller.FirstObject != null ? caller.FirstObject.transform.forward : Vector3.forward;
                // Drops the prop 0.7 units ahead of the caller and 1.2 up, inside the 4-unit reach
                // used by the pending grab.
                Unpark(PropAt(entry.Prop), avatar.Position + forward * 0.7f + Vector3.up * 1.2f);
                return;
            }
        }

        [Server]
        public void ServerClear()
        {
            foreach (ShamanPocketEntry entry in _entries)
            {
                ShamanProp prop = PropAt(entry.Prop);
                // Every pocketed prop goes back to its home pose before the list is emptied.
                if (prop != null) PlaceAt(prop, prop.HomePosition, prop.HomeRotation);
            }
            _entries.Clear();
        }

        [Server]
        public void ServerDropAll(int clientId)
        {
            ServerManager.Clients.TryGetValue(clientId, out NetworkConnection connection);
            // Walks backwards so `RemoveAt` does not shift entries still to be visited.
            for (int i = _entries.Count - 1; i >= 0; i--)
            {
                ShamanPocketEntry entry = _entries[i];
                if (entry.ClientId != clientId) continue;
                _entries.RemoveAt(i);

                ShamanProp prop = PropAt(entry.Prop);
                if (prop == null) continue;
                if (connection != null && TryGetAvatar(connection, out var avatar))
                    PlaceAt(prop, avatar.Position + Vector3.up * (0.5f + i * 0.3f));
                else
                    PlaceAt(prop, prop.HomePosition, prop.HomeRotation);
            }
        }

        /// <summary>
        /// Sets the body directly with motion zeroed rather than going through the networked prop.
        /// </summary>
        private static void Unpark(ShamanProp prop, Vector3 position)
        {
            if (prop == null) return;
            prop.Body.isKinematic = false;
            prop.Body.linearVelocity = Vector3.zero;
            prop.Body.angularVelocity = Vector3.zero;
            prop.Body.position = position;
            prop.transform.position = position;
        }

        /// <summary>
        /// Unfreezes the prop and moves it through the networked prop when one exists; rotation
        /// defaults to the current one.
        /// </summary>
        private static void PlaceAt(ShamanProp prop, Vector3 position, Quaternion? rotation = null)
        {
            if (prop == null) return;

            Quaternion rot = rotation ?? prop.transform.rotation;

            prop.Body.isKinematic = false;
            if (prop.Network != null) prop.Network.ServerRestore(position, rot);
            else
            {
                prop.transform.SetPositionAndRotation(position, rot);
                prop.Body.position = position;
            }
        }

        private bool HasEntry(int clientId, int slot)
        {
            foreach (ShamanPocketEntry entry in _entries)
                if (entry.ClientId == clientId && entry.Slot == slot) return true;
            return false;
        }

        /// <summary>
        /// Returns null for an out-of-range index or when the props list is missing.
        /// </summary>
        private ShamanProp PropAt(int index)
        {
            IReadOnlyList<ShamanProp> props = _game != null ? _game.Props : null;
            return props != null && index >= 0 && index < props.Count ? props[index] : null;
        }

        private int IndexOf(ShamanProp prop)
        {
            IReadOnlyList<ShamanProp> props = _game != null ? _game.Props : null;
            if (props == null || prop == null) return -1;
            for (int i = 0; i < props.Count; i++)
                if (props[i] == prop) return i;
            return -1;
        }

        /// <summary>
        /// Treats the connection's first object as the player and needs an `IPlayerAvatar` on it.
        /// </summary>
        private static bool TryGetAvatar(NetworkConnection connection, out IPlayerAvatar avatar)
        {
            avatar = connection != null && connection.FirstObject != null
                ? connection.FirstObject.GetComponent<IPlayerAvatar>() : null;
            return avatar != null;
        }
    }
}
