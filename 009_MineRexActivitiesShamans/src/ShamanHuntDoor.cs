/*
 * Implements a door inside a shaman location that the player toggles through the shared
 * interaction system. Interacting never moves the door itself: it forwards the door's index to the
 * location's game through RequestHuntDoor. Apply then sets the open flag, swings the leaf and
 * switches the navmesh obstacle. External doors refuse interaction and read as locked while the
 * game's threat state is Hunting. PassageOccupied reports whether any player stands inside the
 * volume the closed leaf would fill.
 */
using MineRex.Core;
using MineRex.Interaction;
using UnityEngine;
using UnityEngine.AI;
namespace MineRex.Activities.Shamans
{
    public sealed class ShamanHuntDoor : MonoBehaviour, IInteractable
    {
        [SerializeField] private Transform _leaf;
        [SerializeField] private BoxCollider _closedVolume;
        [SerializeField] private int _index;
        [SerializeField] private bool _external;
        public int Index => _index;
        public bool External => _external;
        public bool Open => _open;
        /// <summary>
        /// The locked key applies only to external doors during Hunting. Otherwise the key follows
        /// the current open flag, so an open door offers "close".
        /// </summary>
        public string Prompt => Loc.T(_external && _location != null && _location.Game != null
            && _location.Game.HorrorThreatState == HorrorThreat.Hunting
                ? "shaman.door.locked" : _open ? "shaman.door.close" : "shaman.door.open");
        public void Configure(Transform leaf, BoxCollider sweep, int index, bool external)
        {
            _leaf = leaf;
            _closedVolume = sweep;
            _index = index;
            _external = external;
        }
        private ShamanLocation _location;
        private Quaternion _closed;
        /// <summary>
        /// Doors start open, which matches the open rotation OnDisable leaves behind.
        /// </summary>
        private bool _open = true;
        private NavMeshObstacle _obstacle;
        private void Awake()
        {
            // The location is taken from the parent hierarchy once. A door with no ShamanLocation
            // above it therefore never passes CanInteract.
            _location = GetComponentInParent<ShamanLocation>();
            _closed = Quaternion.identity;
            _obstacle = GetComponent<NavMeshObstacle>();
        }
        public bool CanInteract(InteractionContext c) =>
            _location != null && _location.Game != null
            && (!_external || _location.Game.HorrorThreatState != HorrorThreat.Hunting);
        public void Interact(InteractionContext c)
        {
            if (CanInteract(c))
                _location.Game.RequestHuntDoor(_index);
        }
        public bool PassageOccupied()
        {
            if (_closedVolume == null) return false;
            var t = _closedVolume.transform;
            // The box is the closed-volume collider in world space: its centre is transformed, and
            // its half-size is scaled by the lossy scale. Triggers are ignored, and any collider
            // with a NetworkPlayer among its parents counts as occupied.
            foreach (var hit in Physics.OverlapBox(t.TransformPoint(_closedVolume.center),
                Vector3.Scale(_closedVolume.size * .5f, t.lossyScale), t.rotation, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                if (hit.GetComponentInParent<Player.NetworkPlayer>() != null) return true;
            return false;
        }
        public void Apply(bool open, bool instant = false)
        {
            _open = open;
            // With instant set, the leaf snaps to its target: -100 degrees about Y when open, 0
            // when closed. Otherwise it turns at most 110 degrees per second, so Apply must be
            // called every frame to finish a swing; a full 100 degree swing takes about 0.91 s.
            if (_leaf != null)
                _leaf.localRotation = instant
                    ? _closed * Quaternion.Euler(0f, open ? -100f : 0f, 0f)
                    : Quaternion.RotateTowards(_leaf.localRotation,
                        _closed * Quaternion.Euler(0f, open ? -100f : 0f, 0f),
                        Time.deltaTime * 110f);
            // The obstacle is enabled and carving only while the door is closed, so agents can
            // path through open doors.
            if (_obstacle != null) { _obstacle.enabled = !open; _obstacle.carving = !open; }
        }
        private void OnDisable()
        {
            // Disabling shows the leaf open and drops the obstacle but leaves _open unchanged.
            if (_leaf != null) _leaf.localRotation = _closed * Quaternion.Euler(0f, -100f, 0f);
            if (_obstacle != null) _obstacle.enabled = false;
        }
    }
}
