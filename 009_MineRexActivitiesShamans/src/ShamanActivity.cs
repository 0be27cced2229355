/*
 * Runs a networked co-op investigation of a spirit at a scene location, either as a classic rite
 * or as a horror hunt. On the server, ServerStart binds a location, and BeginCase builds a case
 * setup, spirit brain and rite tracker. ServerTick then drives either the rite loop (brain
 * actions, sanity, incense circling, silence, evidence and offerings) or TickHorror, which
 * advances a HorrorSession, moves the spirit over the NavMesh and handles sanctuary doors and
 * hunts. Client requests arrive as ServerRpcs that the server checks, and results return through
 * SyncVars, the _found list, toasts and sound RPCs. Each client's Update binds the location,
 * mirrors the lights-out flag, builds evidence markers and drives the horror lighting, visuals and
 * audio. End records the outcome and scores, then either opens a possessed vote or finishes the
 * context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MineRex.Core;
using MineRex.Data;
using MineRex.Interaction;
using MineRex.Networking;
using MineRex.Player;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;

namespace MineRex.Activities.Shamans
{
    /// <summary>
    /// One network behaviour implements the activity, objective, probe and scene-arena roles.
    /// Server-only working state is in private fields, and everything clients display is carried by
    /// the public SyncVars and the _found SyncList.
    /// </summary>
    public sealed class ShamanActivity : NetworkBehaviour, IActivityObjective, IActivityProbe, IActivity, IActivitySceneArena
    {
        /// <summary>
        /// Bit mask of door indices that must close as soon as their passage is empty. It is set
        /// when a hunt begins or when a player asks to close an occupied door, and it is drained by
        /// TickHuntDoors.
        /// </summary>
        private uint _pendingHuntCloses;
        /// <summary>
        /// Last session threat that TickHuntDoors reacted to, so the mass close or reopen of doors
        /// happens only on a threat change and not on every tick.
        /// </summary>
        private HorrorThreat _doorThreat;
        /// <summary>
        /// Horror-clock time after which FolkloreHuntEffects may fire the next spirit-kind cue.
        /// </summary>
        private float _folkloreCueAt;
        /// <summary>
        /// Horror-clock time before which no door can be pressured. It is set 2 seconds after a
        /// door is forced open.
        /// </summary>
        private float _doorBreakAt;
        /// <summary>
        /// Horror-clock time at which the spirit started pressing the door stored in
        /// _pressuredDoor.
        /// </summary>
        private float _doorPressureSince;

        /// <summary>
        /// Reads the synced ghost kind as a FolkloreSpirit by numeric cast, so hearing range,
        /// sighting uncertainty and hunt cues all follow _spectralKind.
        /// </summary>
        public FolkloreSpirit FolkloreKind => (FolkloreSpirit)GhostKind;

        /// <summary>
        /// Resets the hunt state for a new case: perception memory, hidden players and last sampled
        /// positions. It also opens every door (uint.MaxValue sets all 32 bits), drops queued
        /// closes, sets the door threat back to Watching, clears the timers and marks no door as
        /// pressured.
        /// </summary>
        private void BeginFolklore()
        {
            _huntMemory.Clear();
            _hiddenPlayers.Clear();
            _lastHuntPositions.Clear();
            _huntOpenDoors.Value = uint.MaxValue;
            _pendingHuntCloses = 0;
            _doorThreat = HorrorThreat.Watching;
            _folkloreCueAt = 0;
            _doorBreakAt = 0;
            _pressuredDoor = -1;
        }

        /// <summary>
        /// Test hook that moves the spirit and drops its memory, roam target and path timer, so the
        /// next movement step picks a new goal and plans a new path at once.
        /// </summary>
        internal void SetFolkloreSpiritForTests(Vector3 at)
        {
            _horrorPosition.Value = at;
            _huntMemory.Clear();
            _lastHuntPositions.Clear();
            _horrorHasRoam = false;
            _horrorPathReady = 0;
        }

        /// <summary>
        /// Asks perception memory for a target from the spirit's current synced position at the
        /// current horror clock, without moving anything.
        /// </summary>
        internal bool HuntHasTargetForTests
        {
            get
            {
                int target;
                Vector3 at;
                return _huntMemory.TryTarget(_horrorPosition.Value, _horrorClock, out target, out at);
            }
        }

        /// <summary>
        /// Turns physics impacts into noise, on the server only and only while horror runs.
        /// Impulses of 1.5 or less are ignored. Strength is impulse/6 clamped to 0.4..2, so impulse
        /// 3 gives 0.5 and impulse 18 gives 3, clamped to 2. The source id is int.MaxValue, not a
        /// participant id.
        /// </summary>
        internal void ReportFolkloreImpact(Vector3 at, float impulse)
        {
            if (IsServerInitialized && HorrorActive && impulse > 1.5f)
                HearHorrorNoise(int.MaxValue, at, Mathf.Clamp(impulse / 6, 0.4f, 2f));
        }

        internal uint HuntOpenDoorsForTests => _huntOpenDoors.Value;
        /// <summary>
        /// Any client may call this; the server RPC checks who sent it and where they stand.
        /// </summary>
        public void RequestHuntDoor(int index) { ServerHuntDoorRpc(index); }
        /// <summary>
        /// Toggles one sanctuary door bit for the calling player. Because RequireOwnership is
        /// false, FishNet fills caller with the sending connection, and every check below runs on
        /// the server.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void ServerHuntDoorRpc(int index, NetworkConnection caller = null)
        {
            // The caller must be a participant who can act (CanHorrorAct) and a sanctuary must
            // exist.
            if (_location == null || _location.Sanctuary == null || caller == null ||
                !CanHorrorAct(caller.ClientId) || !_runnerParticipant(caller.ClientId)) return;
            var doors = _location.Sanctuary.Doors;
            // The open-door state is a 32-bit mask, so an index of 32 or more cannot be stored and
            // is rejected even if the door array is longer.
            if (index < 0 || index >= doors.Length || index >= 32) return;
            var door = doors[index];
            IPlayerAvatar avatar;
            // The player must stand within 4 m of the door they toggle.
            if (door == null || !_context.TryGetAvatar(caller.ClientId, out avatar) ||
                Vector3.Distance(avatar.Position, door.transform.position) > 4f) return;
            // External doors are locked in place while the spirit hunts; only internal doors may
            // be toggled then.
            if (door.External && HorrorThreatState == HorrorThreat.Hunting) return;
            // Bit for this door. For example, index 3 gives 0b1000.
            var bit = 1u << index;
            // The door is open: close it now if nobody is in the passage, otherwise queue the
            // close so TickHuntDoors shuts it once the passage clears.
            if ((_huntOpenDoors.Value & bit) != 0)
            {
                // Queuing rather than closing at once means a door is never shut on a player
                // standing in its passage.
                if (door.PassageOccupied()) _pendingHuntCloses |= bit;
                else _huntOpenDoors.Value &= ~bit;
            }
            else { _pendingHuntCloses &= ~bit; _huntOpenDoors.Value |= bit; }
        }
        /// <summary>
        /// Participant check used by the door RPC; it is false when no case context is bound.
        /// </summary>
        private bool _runnerParticipant(int id) { return _context != null && System.Linq.Enumerable.Contains(_context.Participants, id); }
        /// <summary>
        /// Runs once per horror step after the session tick. When the threat changes into Hunting,
        /// every door is queued to close. When it changes out of Hunting, all doors reopen and the
        /// queue is dropped. Each step, any queued door whose passage is clear then closes. This
        /// method and the door RPC both write _huntOpenDoors, and clients see the result through
        /// that SyncVar.
        /// </summary>
        private void TickHuntDoors()
        {
            if (_location == null || _location.Sanctuary == null) return;
            var doors = _location.Sanctuary.Doors;
            if (_doorThreat != _horrorSession.Threat)
            {
                if (_horrorSession.Threat == HorrorThreat.Hunting)
                {
                    // Doors are only queued here, not closed, so occupied passages finish before
                    // the door shuts. The bit comes from the door's own Index, not from its array
                    // position.
                    foreach (var d in doors) if (d != null) _pendingHuntCloses |= 1u << d.Index;
                }
                else if (_doorThreat == HorrorThreat.Hunting)
                {
                    // Leaving a hunt reopens every door, including ones players closed by hand
                    // during the hunt.
                    _huntOpenDoors.Value = uint.MaxValue;
                    _pendingHuntCloses = 0;
                }
                // Remember the handled threat so this block runs once per change.
                _doorThreat = _horrorSession.Threat;
            }
            foreach (var d in doors)
            {
                if (d == null) continue;
                var bit = 1u << d.Index;
                // A queued close is done and forgotten together, so a later open request starts
                // clean.
                if ((_pendingHuntCloses & bit) != 0 && !d.PassageOccupied()) { _huntOpenDoors.Value &= ~bit; _pendingHuntCloses &= ~bit; }
            }
        }

        /// <summary>
        /// Called every frame on each client from UpdateHorrorVisual. It hands the synced mask to
        /// the sanctuary, together with a flag that is true only while horror runs and no outcome
        /// is decided.
        /// </summary>
        private void PresentHuntDoors()
        {
            if (_location != null && _location.Sanctuary != null) _location.Sanctuary.Present(_huntOpenDoors.Value, HorrorActive && Outcome == OutcomeNone);
        }

        /// <summary>
        /// Hearing radius is 23 m for Buk, 18 m for Aza and 14 m otherwise, scaled by
        /// HorrorHidingRules.NoiseStrength and clamped to 0.05..2. A blocked line cuts it to 45%.
        /// If the spirit is within range, perception records an unconfirmed sighting near the
        /// noise. For example, if NoiseStrength returns 1 for an Aza, a blocked line gives 18 ×
        /// 0.45 = 8.1 m.
        /// </summary>
        private void HearHorrorNoise(int id, Vector3 at, float strength) {
            // Noise made inside the van is never heard.
            if (_location == null || _location.InVan(at)) return;
            // Strength is clamped to 0.3..2 before NoiseStrength sees it, and the hidden flag of
            // the source id lowers or shapes the result through HorrorHidingRules.
            var hearing = (FolkloreKind == FolkloreSpirit.Buk ? 23f : FolkloreKind == FolkloreSpirit.Aza ? 18f : 14f) * Mathf.Clamp(HorrorHidingRules.NoiseStrength(_hiddenPlayers.Contains(id), Mathf.Clamp(strength, .3f, 2f)), .05f, 2f);
            Transform noiseActor = null; IPlayerAvatar noiseAvatar;
            // The source's own transform is found so its colliders do not block the line test
            // below.
            if (_context != null && _context.TryGetAvatar(id, out noiseAvatar)) noiseActor = ((Component)noiseAvatar).transform;
            // Both ends are raised 1 m so the ray runs at chest height rather than along the
            // floor.
            if (!HorrorLineClear(_horrorPosition.Value + Vector3.up, at + Vector3.up, noiseActor)) hearing *= .45f;
            if (Vector3.Distance(_horrorPosition.Value, at) > hearing) return;
            // Positional uncertainty for noise-based sightings: 9 for Buk, 4 for Aza, 6 otherwise.
            var uncertainty = FolkloreKind == FolkloreSpirit.Buk ? 9f : FolkloreKind == FolkloreSpirit.Aza ? 4f : 6f;
            // The recorded point is offset 0.8 m in a direction set by id and whole clock seconds,
            // so noise is never located exactly. For example, id 2 at clock 10.7 gives (274 + 290)
            // % 360 = 204°. Repeats within the same second land on the same point.
            var position = at + Quaternion.Euler(0, (id * 137 + Mathf.FloorToInt(_horrorClock) * 29) % 360, 0) * Vector3.forward * .8f;
            _huntMemory.Observe(id, position, _horrorClock, uncertainty, false);
        }

        /// <summary>
        /// For each participant who can act and is outside the van, this updates the hidden status,
        /// records a direct sighting when the player is within sight range with a clear line, and
        /// turns fast horizontal movement into footstep noise. It returns the target chosen by
        /// perception memory.
        /// </summary>
        private bool ObserveHunt(out int target, out Vector3 at)
        {
            var spirit = _horrorPosition.Value;
            foreach (var id in _context.Participants)
            {
                IPlayerAvatar avatar;
                // Downed players and players inside the van are skipped entirely: no sighting, no
                // noise, and no position sample.
                if (!CanHorrorAct(id) || !_context.TryGetAvatar(id, out avatar) || _location.InVan(avatar.Position)) continue;
                var distance = Vector3.Distance(spirit, avatar.Position);
                var actor = ((Component)avatar).transform;
                // Must run before _lastHuntPositions is overwritten below, because UpdateHidden
                // reads the previous sample to compute speed.
                var hidden = UpdateHidden(id, avatar, actor);
                // Sight range comes from HorrorHidingRules with a base of 30 m and depends on
                // whether the player is hidden. A direct sighting has uncertainty 10 for Buk, 3
                // for Aza and 6 otherwise, and is flagged as seen.
                if (distance < HorrorHidingRules.SightRange(hidden, 30) && HorrorLineClear(spirit + Vector3.up, avatar.Position + Vector3.up, actor))
                    _huntMemory.Observe(id, avatar.Position, _horrorClock, FolkloreKind == FolkloreSpirit.Buk ? 10 : FolkloreKind == FolkloreSpirit.Aza ? 3 : 6, true);
                Vector3 previous;
                if (_lastHuntPositions.TryGetValue(id, out previous))
                {
                    // Speed is the horizontal distance since the last sample divided by a fixed
                    // 0.12 s. For example, moving 0.6 m gives 5 m/s.
                    var speed = Vector3.ProjectOnPlane(avatar.Position - previous, Vector3.up).magnitude / 0.12f;
                    // Speeds between 1.8 and 20 make noise: above 4 it counts as full strength 1,
                    // otherwise 0.45. Jumps of 20 or more, such as teleports, make no noise.
                    if (speed > 1.8f && speed < 20) HearHorrorNoise(id, avatar.Position, speed > 4 ? 1 : .45f);
                }
                // Store the sample for the next step's speed and hiding checks.
                _lastHuntPositions[id] = avatar.Position;
            }
            // A found target cancels roaming, so a new roam point is picked once the hunt loses
            // its target.
            if (_huntMemory.TryTarget(spirit, _horrorClock, out target, out at)) { _horrorHasRoam = false; return true; }
            return false;
        }

        /// <summary>
        /// Perception memory shared by sight, noise, roam search and the test hooks. It is cleared
        /// at BeginFolklore.
        /// </summary>
        private readonly HorrorPerception _huntMemory = new HorrorPerception();
        /// <summary>
        /// Last sampled position per participant, used for speed in both the noise and hiding
        /// checks.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, Vector3> _lastHuntPositions = new System.Collections.Generic.Dictionary<int, Vector3>();
        /// <summary>
        /// Participants currently judged hidden. Membership changes only on transitions in
        /// UpdateHidden.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<int> _hiddenPlayers = new System.Collections.Generic.HashSet<int>();
        /// <summary>
        /// Synced door state: bit i set means door i is open. The default is all open.
        /// </summary>
        public readonly SyncVar<uint> _huntOpenDoors = new SyncVar<uint>(uint.MaxValue);
        /// <summary>
        /// Index of the door the spirit is pressing, or -1 for none.
        /// </summary>
        private int _pressuredDoor = -1;
        /// <summary>
        /// Hidden status comes from crouching, horizontal speed (the same 0.12 s divisor as
        /// ObserveHunt, or 0 without an earlier sample) and how many of 8 directions have cover
        /// within 1.1 m. The toast goes only to the player who just became hidden, and only on the
        /// change, not every step.
        /// </summary>
        private bool UpdateHidden(int id, IPlayerAvatar avatar, Transform actor)
        {
            float speed;
            Vector3 previous;
            if (_lastHuntPositions.TryGetValue(id, out previous))
                speed = Vector3.ProjectOnPlane(avatar.Position - previous, Vector3.up).magnitude / 0.12f;
            else speed = 0;
            var hidden = HorrorHidingRules.IsHidden(avatar.IsCrouching, speed, CoverRaysAround(avatar.Position, actor));
            var wasHidden = _hiddenPlayers.Contains(id);
            if (hidden && !wasHidden)
            {
                _hiddenPlayers.Add(id);
                NetworkConnection connection;
                // Looks the participant's connection up among server clients so the toast can be
                // sent to that player alone.
                if (base.ServerManager.Clients.TryGetValue(id, out connection)) TargetToastRpc(connection, "shaman.horror.hidden");
            }
            else if (!hidden && wasHidden) _hiddenPlayers.Remove(id);
            return hidden;
        }

        /// <summary>
        /// Casts 8 rays, 45° apart, each 1.1 m long from the given position, ignoring triggers and
        /// layer 2 (Unity's built-in Ignore Raycast layer). A direction counts once if any hit in
        /// it comes from neither the player's own hierarchy nor a rigidbody under 10 mass, so light
        /// props give no cover. The result is 0..8.
        /// </summary>
        private static int CoverRaysAround(Vector3 at, Transform actor)
        {
            var covered = 0;
            for (var i = 0; i < 8; i++)
            {
                var direction = Quaternion.Euler(0, i * 360f / 8f, 0) * Vector3.forward;
                // RaycastAll returns every hit along the ray, so an own-body hit does not hide
                // real cover behind it.
                foreach (var hit in Physics.RaycastAll(at, direction, 1.1f, ~4, QueryTriggerInteraction.Ignore))
                {
                    if (actor != null && (hit.transform == actor || hit.transform.IsChildOf(actor))) continue;
                    var rb = hit.collider.attachedRigidbody;
                    // Loose light objects such as carried props do not count as cover.
                    if (rb != null && rb.mass < 10) continue;
                    covered++; break;
                }
            }
            return covered;
        }

        internal bool IsHiddenForTests(int id) { return _hiddenPlayers.Contains(id); }
        /// <summary>
        /// Uses the avatar's own transform so its colliders are excluded from the cover rays.
        /// </summary>
        internal bool EvaluateHiddenForTests(int id, IPlayerAvatar avatar) { return UpdateHidden(id, avatar, ((Component)avatar).transform); }
        internal void HearNoiseForTests(int id, Vector3 at, float strength) { HearHorrorNoise(id, at, strength); }

        /// <summary>
        /// While the spirit chases, this fires a periodic cue that depends on the spirit kind and
        /// then handles breaking through closed internal doors toward the target. The cue timer
        /// advances even for kinds with no cue.
        /// </summary>
        private void FolkloreHuntEffects(Vector3 target, float seconds)
        {
            if (_horrorClock >= _folkloreCueAt)
            {
                // Albys repeats every 5 s, the others every 9 s.
                _folkloreCueAt = _horrorClock + (FolkloreKind == FolkloreSpirit.Albys ? 5 : 9);
                if (FolkloreKind == FolkloreSpirit.Albys)
                {
                    NavMeshHit hit;
                    // Albys lure: samples the NavMesh within 3 m of a point 4 m to the world +X of
                    // the spirit, then plays a sound there and shows a false silhouette to
                    // clients.
                    if (UnityEngine.AI.NavMesh.SamplePosition(_horrorPosition.Value + Vector3.right * 4, out hit, 3f, ~0))
                    {
                        PlaySound(0, hit.position);
                        ObserversFolkloreLureRpc(hit.position);
                    }
                }
                else if (FolkloreKind == FolkloreSpirit.Buk)
                {
                    foreach (var prop in _props)
                    {
                        // Buk shoves only a free, non-kinematic prop within 4 m of the spirit. The
                        // break below limits it to the first such prop per cue.
                        if (prop == null || prop.IsHeld || prop.Body == null || prop.Body.isKinematic || Vector3.Distance(prop.transform.position, _horrorPosition.Value) > 4) continue;
                        // VelocityChange ignores mass: the prop gains 1.2 m/s toward the target
                        // plus 0.3 m/s upward.
                        prop.Body.AddForce((target - prop.transform.position).normalized * 1.2f + Vector3.up * .3f, ForceMode.VelocityChange);
                        PlaySound(1, prop.transform.position); break;
                    }
                }
            }
            // Doors are considered only after the 2 s cooldown that follows each break.
            if (_location.Sanctuary == null || _horrorClock < _doorBreakAt) return;
            foreach (var door in _location.Sanctuary.Doors)
            {
                // A door qualifies only if it is internal, closed, within 2.1 m of the spirit and
                // within 4 m of the chased target.
                if (door == null || door.External || (_huntOpenDoors.Value & (1u << door.Index)) != 0 ||
                    Vector3.Distance(_horrorPosition.Value, door.transform.position) > 2.1f ||
                    Vector3.Distance(target, door.transform.position) > 4) continue;
                // First contact with a door starts its pressure timer and plays one knock, then
                // stops this step.
                if (_pressuredDoor != door.Index)
                {
                    _pressuredDoor = door.Index;
                    _doorPressureSince = _horrorClock;
                    PlaySound(1, door.transform.position);
                    // Returning here handles one door per step and skips the reset below.
                    return;
                }
                // Pressure needs 2.5 s for Buk or 5 s for other kinds. Returning during the wait
                // keeps _pressuredDoor set. For example, an Aza pressing from clock 40.0 forces
                // the door at 45.0 and cannot force another before 47.0.
                if (_horrorClock - _doorPressureSince < (FolkloreKind == FolkloreSpirit.Buk ? 2.5f : 5)) return;
                _doorBreakAt = _horrorClock + 2;
                _pressuredDoor = -1;
                // Forcing sets the door's open bit, which syncs to clients like a player opening
                // it.
                _huntOpenDoors.Value |= 1u << door.Index;
                PlaySound(1, door.transform.position);
                return;
            }
            // Reached only when no door qualifies, so moving away from a door loses any pressure
            // built up.
            _pressuredDoor = -1;
        }

        /// <summary>
        /// Runs on every client, but only local participants see the fake silhouette. It is a local
        /// object destroyed after 1.6 s.
        /// </summary>
        [ObserversRpc]
        private void ObserversFolkloreLureRpc(Vector3 position)
        {
            if (!SpectralVisible || SpectralPrefab == null) return;
            var silhouette = Instantiate(SpectralPrefab, position, Quaternion.identity);
            silhouette.name = "AlbysFalseSilhouette";
            // ForceVisible is called only when the prefab carries a ShamanGhostVisual.
            silhouette.GetComponent<ShamanGhostVisual>()?.ForceVisible();
            Destroy(silhouette, 1.6f);
        }

        internal HorrorTuning HorrorTuningForTests => _horrorTuning;

        public const string ActivityId = "shamans";

        public bool HorrorEnabled => _enableHorror;

        /// <summary>
        /// Snapshot of the synced result stats, used for scoring in End.
        /// </summary>
        public HorrorSummary HorrorSummaryNow => new HorrorSummary(
            Outcome, _horrorSeal.Value, _statHunts.Value, _statDowns.Value, _statLairMoves.Value, _statOffBeats.Value, _statWasted.Value, _statSeconds.Value);

        /// <summary>
        /// Saturating increment, so stat counters stop at 255 instead of wrapping to 0. For
        /// example, 254 becomes 255 and 255 stays 255.
        /// </summary>
        private static byte Bump(byte value)
        {
            return value == byte.MaxValue ? value : (byte)(value + 1);
        }

        /// <summary>
        /// Read only in BeginHorror: it decides whether each case runs in horror mode or in the
        /// classic rite mode.
        /// </summary>
        [SerializeField] private bool _enableHorror;
        /// <summary>
        /// Spirit prefab used when no spectral catalog is assigned.
        /// </summary>
        [SerializeField] private GameObject _horrorSpiritPrefab;
        [SerializeField] private AudioClip _horrorBreathing;
        internal ShamanHorrorAudio HorrorAudioForTests => _horrorAudioMix;
        /// <summary>
        /// Horror SyncVars are written on the server by BeginHorror and SyncHorror and read by
        /// clients for the journal, visuals and probes. _horrorThreat stores HorrorThreat as a
        /// byte.
        /// </summary>
        public readonly SyncVar<bool> _horrorActive = new SyncVar<bool>();
        public readonly SyncVar<byte> _horrorThreat = new SyncVar<byte>();
        public readonly SyncVar<byte> _horrorClues = new SyncVar<byte>();
        public readonly SyncVar<byte> _horrorSeal = new SyncVar<byte>();
        public readonly SyncVar<byte> _horrorBeats = new SyncVar<byte>();
        public readonly SyncVar<byte> _horrorFlour = new SyncVar<byte>();
        public readonly SyncVar<byte> _horrorMirror = new SyncVar<byte>();
        /// <summary>
        /// Chosen per case in BeginHorror from the spirit and the case dread; it scales chase speed
        /// and is handed to the session.
        /// </summary>
        private HorrorTuning _horrorTuning = HorrorTuning.Neutral;
        public readonly SyncVar<byte> _statHunts = new SyncVar<byte>();
        public readonly SyncVar<byte> _statDowns = new SyncVar<byte>();
        public readonly SyncVar<byte> _statLairMoves = new SyncVar<byte>();
        public readonly SyncVar<byte> _statOffBeats = new SyncVar<byte>();
        public readonly SyncVar<byte> _statWasted = new SyncVar<byte>();
        /// <summary>
        /// Whole case seconds, clamped to 65000 in SyncHorror so the value fits a ushort.
        /// </summary>
        public readonly SyncVar<ushort> _statSeconds = new SyncVar<ushort>();
        public readonly SyncVar<float> _horrorIncense = new SyncVar<float>();
        public readonly SyncVar<Vector3> _horrorPosition = new SyncVar<Vector3>();
        public readonly SyncVar<Vector3> _horrorLair = new SyncVar<Vector3>();
        /// <summary>
        /// Per-client deadline on the horror clock until which a held tool counts as in use. Each
        /// held RPC pushes it 0.45 s ahead, so holding only works while the client keeps resending.
        /// </summary>
        private readonly Dictionary<int, float> _horrorUsing = new Dictionary<int, float>();
        /// <summary>
        /// Index into _anchors of the current lair. It is the evidence anchor for trace and
        /// reflection marks.
        /// </summary>
        private int _horrorLairAnchor;
        private HorrorSession _horrorSession;
        /// <summary>
        /// Server horror time. Every horror timer (cues, doors, attacks, roaming, paths) is
        /// compared against it.
        /// </summary>
        private float _horrorClock;
        /// <summary>
        /// Accumulates frame time until at least 0.1 s is ready for one horror step.
        /// </summary>
        private float _horrorTick;
        /// <summary>
        /// Horror-clock time before which the spirit cannot down another player.
        /// </summary>
        private float _horrorAttackReady;
        /// <summary>
        /// Seconds in a row with no participant able to act; 3 seconds ends the case as a rampage.
        /// </summary>
        private float _horrorAllDown;
        private bool _horrorSoloRescueUsed;
        /// <summary>
        /// Client-side spirit object, created lazily and rebuilt when the spectral revision
        /// changes.
        /// </summary>
        private GameObject _horrorVisual;
        private ActivityRunner _horrorRunner;
        private AudioSource _horrorAudio;
        private float _horrorGlimpseUntil;
        /// <summary>
        /// Roam goal, its expiry time and whether it is valid.
        /// </summary>
        private Vector3 _horrorRoamTarget;
        private float _horrorRoamUntil;
        private bool _horrorHasRoam;
        /// <summary>
        /// Threat last handled by TickHorror, so warning and recovery effects fire once per change.
        /// </summary>
        private HorrorThreat _horrorSeenThreat;
        /// <summary>
        /// Rite buttons cached for the location they were gathered from; the cache refreshes when
        /// the location changes.
        /// </summary>
        private ShamanLocation _horrorButtonsLocation;
        private ShamanRiteButton[] _horrorButtons = new ShamanRiteButton[0];
        /// <summary>
        /// Reused path object plus the current corners, the corner being followed, and the time of
        /// the next replan.
        /// </summary>
        private UnityEngine.AI.NavMeshPath _horrorPath;
        private Vector3[] _horrorCorners = new Vector3[0];
        private int _horrorCorner;
        private float _horrorPathReady;
        /// <summary>
        /// True while this client holds the horror lighting override. It guards both the per-frame
        /// darkening and the one-time restore.
        /// </summary>
        private bool _horrorLightingOwned;
        private Camera _horrorCamera;
        /// <summary>
        /// Camera, ambient and reflection values saved when the override starts and written back in
        /// RestoreHorrorLighting.
        /// </summary>
        private CameraClearFlags _horrorOldClear;
        private Color _horrorOldBackground;
        private Light _horrorLamp;
        private Light _horrorCabinLamp;
        private AmbientMode _horrorOldAmbientMode;
        private Color _horrorOldAmbient;
        private float _horrorOldReflection;
        /// <summary>
        /// Parallel arrays: each light's saved intensity and color share its index.
        /// </summary>
        private Light[] _horrorDirectional = new Light[0];
        private float[] _horrorDirectionalIntensity = new float[0];
        private Color[] _horrorDirectionalColor = new Color[0];
        private Light[] _horrorRoomLights = new Light[0];
        private float[] _horrorRoomIntensity = new float[0];
        private PlayerCombat _horrorLocalCombat;
        private PlayerMovement _horrorLocalMovement;
        private ShamanHorrorAudio _horrorAudioMix;

        /// <summary>
        /// Threat journal keys indexed by the threat byte. The journal clamps the index to 0..3.
        /// </summary>
        private static readonly string[] HorrorThreatKeys = { "shaman.horror.threat_0", "shaman.horror.threat_1", "shaman.horror.threat_2", "shaman.horror.threat_3" };
        /// <summary>
        /// Steering tries straight ahead first, then 45°, 90° and 135° to either side. Straight
        /// back is not among the options.
        /// </summary>
        private static readonly float[] HorrorSteeringAngles = { 0f, 45f, -45f, 90f, -90f, 135f, -135f };

        public bool HorrorActive => _horrorActive.Value;
        public HorrorThreat HorrorThreatState => (HorrorThreat)_horrorThreat.Value;
        /// <summary>
        /// The seal is complete once the session's seal step reaches 3.
        /// </summary>
        public bool HorrorSealed => _horrorSeal.Value >= 3;
        public bool HasCurrentObjective => HorrorActive;

        /// <summary>
        /// The objective interface exposes the horror objective, and HasCurrentObjective is true
        /// only while horror runs.
        /// </summary>
        public string CurrentObjective => HorrorObjective;

        internal bool HorrorEnabledForTests { set => _enableHorror = value; }
        internal HorrorSession HorrorSessionForTests => _horrorSession;
        internal Vector3 HorrorLairForTests => _horrorLair.Value;
        internal Vector3 HorrorSpiritPositionForTests => _horrorPosition.Value;

        /// <summary>
        /// The key is chosen in order: sealed gives extract; fewer than 3 clues gives search;
        /// otherwise seal step 0 gives incense, 1 gives bell and any other step gives drum. The
        /// beat count and the incense progress × 25, rounded, are passed as format arguments to
        /// whichever key is chosen.
        /// </summary>
        public string HorrorObjective =>
            Loc.T(HorrorSealed ? "shaman.horror.extract" : _horrorClues.Value != 3
                ? "shaman.horror.search" : _horrorSeal.Value == 0
                ? "shaman.horror.incense" : _horrorSeal.Value == 1
                ? "shaman.horror.bell" : "shaman.horror.drum", _horrorBeats.Value,
                Mathf.RoundToInt(_horrorIncense.Value * 25));

        /// <summary>
        /// Hint text depends on the van position and facing relative to the lair. It is empty when
        /// no location or van is bound.
        /// </summary>
        public string HorrorLairHintText =>
            _location == null || _location.Van == null
                ? string.Empty
                : HorrorLairHint.Text(_location.Van.position, _location.Van.forward, _horrorLair.Value);

        /// <summary>
        /// The hint shows only while the lair is still being searched (not sealed and fewer than 3
        /// clues), on its own line.
        /// </summary>
        private string HorrorHintLine => HorrorSealed || _horrorClues.Value == 3 ||
            string.IsNullOrEmpty(HorrorLairHintText) ? string.Empty : "\n" + HorrorLairHintText;

        /// <summary>
        /// Journal text: bold title, objective, optional lair hint, threat line with a clamped
        /// index, controls and an expand hint.
        /// </summary>
        public string HorrorJournal =>
            "<b>" + Loc.T("shaman.horror.title") + "</b>\n" + HorrorObjective + HorrorHintLine +
            "\n" + Loc.T(HorrorThreatKeys[Mathf.Clamp(_horrorThreat.Value, 0, 3)]) +
            "\n" + Loc.T("shaman.horror.controls") + "\n" + Loc.T("shaman.journal.expand");

        /// <summary>
        /// On clients this is just HorrorActive. On the server it also needs a live session and
        /// context, so scripted steps have something to drive.
        /// </summary>
        public bool ProbeReady => HorrorActive && (!IsServerInitialized || _horrorSession != null && _context != null);
        /// <summary>
        /// Complete when the seal step is 3, both remote tool bits are set (bell 1 | drum 2 = 3)
        /// and step 13 has confirmed that flour and mirror counts are intact.
        /// </summary>
        public bool ProbeComplete => _horrorSeal.Value == 3 && _remoteToolProbe.Value == 3 && _remoteToolProbeSettled.Value;

        /// <summary>
        /// Fixed-format diagnostic line using invariant culture, so decimals always use a dot.
        /// static is 1 during Warning or Hunting.
        /// </summary>
        public string ProbeState => string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "threat={0} clues={1} seal={2} beats={3} flour={4} mirror={5} incense={6:0.0} lair={7:0.0};{8:0.0};{9:0.0} static={10} tools={11}",
            (HorrorThreat)_horrorThreat.Value, _horrorClues.Value, _horrorSeal.Value, _horrorBeats.Value,
            _horrorFlour.Value, _horrorMirror.Value, _horrorIncense.Value,
            _horrorLair.Value.x, _horrorLair.Value.y, _horrorLair.Value.z,
            _horrorThreat.Value == (byte)HorrorThreat.Warning || _horrorThreat.Value == (byte)HorrorThreat.Hunting ? 1 : 0,
            _remoteToolProbe.Value);
        public string ProbePosition => string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "{0:0.00};{1:0.00};{2:0.00}", _horrorPosition.Value.x, _horrorPosition.Value.y, _horrorPosition.Value.z);

        /// <summary>
        /// Scripted server-side run of a horror session for probes. Steps are meant to be called 1
        /// to 13 in order. An unknown step returns false without syncing, and each accepted step
        /// ends with SyncHorror so clients see the state.
        /// </summary>
        public bool ServerProbeStep(int step)
        {
            var session = _horrorSession;
            if (session == null) return false;
            switch (step)
            {
                // Step 1 advances the session 26 s with players awake and adds 100 noise.
                case 1: session.Tick(26, true); session.AddNoise(100); break;
                case 2: session.Tick(6.1f, true); break;
                case 3: session.Tick(25, false); break;
                // Steps 4 and 5 use flour away from the lair, then flour and mirror at it, then
                // calm the session by 100.
                case 4: session.Use("flour", false); break;
                case 5: session.Use("flour", true); session.Use("mirror", true); session.Calm(100); break;
                case 6: session.HoldIncense(4.1f, true); break;
                // Steps 7 and 8 strike the bell 3 times and the drum 4 times, each after a 1 s
                // tick, so the uses fall on separate beats.
                case 7: for (var i = 0; i < 3; i++) { session.Tick(1, false); session.Use("bell", true); } break;
                case 8: for (var i = 0; i < 4; i++) { session.Tick(1, false); session.Use("drum", true); } break;
                // Steps 9 and 10 make a real remote client pick up and use the tool over the
                // network.
                case 9: BeginRemoteToolProbe("bell"); break;
                case 10: BeginRemoteToolProbe("drum"); break;
                case 11:
                    NetworkConnection remote;
                    // Step 11 teleports the remote probe client back to the van before calming the
                    // session and ticking 25 s.
                    if (base.ServerManager.Clients.TryGetValue(_remoteToolProbeClient, out remote) && remote.FirstObject != null)
                        remote.FirstObject.GetComponent<MineRex.Player.NetworkPlayer>().ServerTeleport(_location.Van.position, _location.Van.rotation);
                    session.Calm(100); session.Tick(25, false);
                    UnityEngine.Debug.Log(string.Format("[ShamanRemoteTools] accepted={0}/3", _remoteToolProbe.Value));
                    break;
                case 12: session.Tick(25, false); break;
                // Settled only if both remote tools were accepted and flour and mirror each still
                // have 3 uses.
                case 13: _remoteToolProbeSettled.Value = _remoteToolProbe.Value == 3 && session.FlourLeft == 3 && session.MirrorLeft == 3; break;
                default: return false;
            }
            SyncHorror();
            return true;
        }

        /// <summary>
        /// Resets horror state for a new case. Horror runs only when enabled and a location is
        /// bound. The session exists only in that case, but stats are zeroed either way. Tuning
        /// uses the case dread, or 2 without a case.
        /// </summary>
        private void BeginHorror()
        {
            _remoteToolProbe.Value = 0; _remoteToolProbeSettled.Value = false; _remoteToolProbeClient = -1;
            _horrorActive.Value = _enableHorror && _location != null;
            // BeginFolklore runs here so doors, memory and hiding reset with the rest of the
            // horror state.
            _horrorUsing.Clear(); _horrorClock = 0; _horrorTick = 0; _horrorAttackReady = 0; _horrorAllDown = 0; _horrorSoloRescueUsed = false; BeginFolklore();
            _horrorCorners = new Vector3[0]; _horrorPathReady = 0; _horrorHasRoam = false;
            _horrorTuning = HorrorTuning.For(_spirit, _case != null ? _case.Dread : 2);
            _horrorSession = HorrorActive ? new HorrorSession(_horrorTuning) : null;
            _horrorSeenThreat = HorrorThreat.Watching;
            _statHunts.Value = 0; _statDowns.Value = 0; _statLairMoves.Value = 0; _statOffBeats.Value = 0; _statWasted.Value = 0; _statSeconds.Value = 0;
            // In classic mode this returns before any spectral, possession or lair setup.
            if (!HorrorActive) return;
            BeginSpectral();
            // Overrides the possessed player chosen in BeginCase, so End never opens a vote in
            // horror mode, and every client clears its possessed flag.
            _possessedId = -1; ClearPossessedRpc();
            _horrorLairAnchor = _setup != null ? _setup.LairAnchor : 0;
            // The lair starts at the setup's lair anchor, and the spirit starts on top of it.
            _horrorLair.Value = LairPosition;
            _horrorPosition.Value = LairPosition;
            SyncHorror();
        }

        /// <summary>
        /// Copies session state into the SyncVars. It also writes the classic rite step and anger,
        /// so UI built on those shows horror progress. It does nothing without a session.
        /// </summary>
        private void SyncHorror()
        {
            if (_horrorSession == null) return;
            _horrorThreat.Value = (byte)_horrorSession.Threat;
            _horrorClues.Value = (byte)_horrorSession.Evidence;
            _horrorSeal.Value = (byte)_horrorSession.SealStep;
            _horrorBeats.Value = (byte)_horrorSession.Beats;
            _horrorFlour.Value = (byte)_horrorSession.FlourLeft;
            // Case seconds are clamped to 65000 so the ushort cast cannot wrap.
            _statSeconds.Value = (ushort)Mathf.Min(_elapsed, 65000f);
            _horrorMirror.Value = (byte)_horrorSession.MirrorLeft;
            _horrorIncense.Value = _horrorSession.IncenseProgress;
            _riteStep.Value = (byte)_horrorSession.SealStep;
            _anger.Value = _horrorSession.Pressure;
        }

        /// <summary>
        /// pressed marks a single use, and held refreshes the continuous-use window. Clients call
        /// it with either or both.
        /// </summary>
        public void RequestHorrorUse(bool pressed, bool held) { ServerHorrorUseRpc(pressed, held); }

        [ServerRpc(RequireOwnership = false)]
        private void ServerHorrorUseRpc(bool pressed, bool held, NetworkConnection caller = null)
        {
            if (!HorrorActive || _horrorSession == null || !IsCaseRunning || caller == null ||
                !System.Linq.Enumerable.Contains(_context.Participants, caller.ClientId) || caller.FirstObject == null) return;
            var prop = ServerHeldHorrorTool(caller.ClientId);
            if (prop == null || !CanHorrorAct(caller.ClientId)) return;
            // Only the client chosen by BeginRemoteToolProbe records acceptance bits: 1 for bell,
            // 2 for drum.
            if (pressed && caller.ClientId == _remoteToolProbeClient)
            {
                if (prop.ToolId == "bell") _remoteToolProbe.Value |= 1;
                if (prop.ToolId == "drum") _remoteToolProbe.Value |= 2;
                UnityEngine.Debug.Log(string.Format("[ShamanRemoteTools] client={0} tool={1} accepted", caller.ClientId, prop.ToolId));
            }
            // Holding pushes the use window 0.45 s ahead, and releasing drops it. TickHorror reads
            // this window for the incense hold.
            if (held) _horrorUsing[caller.ClientId] = _horrorClock + 0.45f;
            else _horrorUsing.Remove(caller.ClientId);
            // Hold-only messages stop here and cause no use.
            if (!pressed) return;
            var position = caller.FirstObject.transform.position;
            // At the lair means within DislikeRadius (3.5 m) with a clear chest-height line to it.
            var atLair = Vector3.Distance(position, _horrorLair.Value) < DislikeRadius && HorrorLineClear(position + Vector3.up, _horrorLair.Value + Vector3.up, caller.FirstObject.transform);
            // Every press is also noise at the player, at strength 1.2.
            if (pressed) HearHorrorNoise(caller.ClientId, position, 1.2f);
            var result = _horrorSession.Use(prop.ToolId, atLair);
            if (prop.ToolId == "bell" || prop.ToolId == "drum")
                PlaySound(prop.ToolId == "bell" ? (byte)2 : (byte)3, position);
            if (result == HorrorUse.Trace || result == HorrorUse.Reflection)
            {
                // Trace and reflection results add an evidence mark at the current lair anchor,
                // with evidence code 1 for a trace and 3 for a reflection.
                _found.Add(new ShamanEvidenceMark { Anchor = (byte)_horrorLairAnchor, Evidence = (byte)(result == HorrorUse.Trace ? 1 : 3) });
                TargetToastRpc(caller, result == HorrorUse.Trace ? "shaman.horror.trace" : "shaman.horror.reflection");
                if (result == HorrorUse.Reflection) ObserversHorrorGlimpseRpc();
            }
            // Wasted and empty uses both count toward the wasted stat.
            if (result == HorrorUse.Wasted) _statWasted.Value = Bump(_statWasted.Value);
            if (result == HorrorUse.Empty) _statWasted.Value = Bump(_statWasted.Value);
            if (result == HorrorUse.OffBeat) _statOffBeats.Value = Bump(_statOffBeats.Value);
            if (result == HorrorUse.Wasted) PlaySound(8, position + Vector3.up);
            if (result == HorrorUse.OffBeat) PlaySound(7, position + Vector3.up);
            if (result == HorrorUse.Sealed) ObserversUiSoundRpc(10);
            // The wasted toast ends in the remaining flour or mirror count, clamped to 0..2. For
            // example, 5 left selects the _2 key.
            if (result == HorrorUse.Wasted)
                TargetToastRpc(caller, "shaman.horror.wasted_" + Mathf.Clamp(prop.ToolId == "flour" ? _horrorSession.FlourLeft : _horrorSession.MirrorLeft, 0, 2));
            if (result == HorrorUse.Empty) TargetToastRpc(caller, "shaman.horror.probe_empty");
            if (result == HorrorUse.OffBeat) { TargetToastRpc(caller, "shaman.horror.off_beat"); ObserversSpectralCueRpc(2, position + Vector3.up * 0.7f); }
            // With no effect, HorrorNoEffectKey picks an explanatory hint. A null key means no
            // toast.
            if (result == HorrorUse.None)
            {
                var key = HorrorNoEffectKey(prop.ToolId, atLair, Vector3.Distance(position, _horrorLair.Value));
                if (key != null) TargetToastRpc(caller, key);
            }
            if (result == HorrorUse.Noise) TargetToastRpc(caller, "shaman.horror.wrong");
            if (result == HorrorUse.Repelled) TargetToastRpc(caller, "shaman.horror.repelled");
            if (result == HorrorUse.Sealed) ObserversToastRpc("shaman.horror.extract");
            if (result == HorrorUse.Trace) ObserversSpectralCueRpc(0, _horrorLair.Value);
            if (result == HorrorUse.Reflection) ObserversSpectralCueRpc(1, _horrorLair.Value + Vector3.up);
            if (result == HorrorUse.Repelled) ObserversSpectralCueRpc(2, position + Vector3.up * 0.7f);
            if (result == HorrorUse.Sealed) ObserversSpectralCueRpc(3, _horrorLair.Value);
            // Resync so clients see new counts, evidence and seal progress.
            SyncHorror();
        }

        /// <summary>
        /// Returns the first van-equipment prop the server believes this client carries, or null.
        /// </summary>
        internal ShamanProp ServerHeldHorrorTool(int clientId)
        {
            foreach (var prop in _props)
                if (prop != null && prop.IsVanEquipment && prop.Network != null && prop.Network.ServerIsCarriedBy(clientId)) return prop;
            return null;
        }

        /// <summary>
        /// Explains why a tool did nothing. Order matters: hunting outranks everything, then
        /// sealed, repeated evidence, and bell or drum used too fast. Incense gets its own stage
        /// hints. Any other tool gets a warmth hint by lair distance: under 6 m near, under 14 m
        /// warm, otherwise far. For example, 10 m gives warm.
        /// </summary>
        private string HorrorNoEffectKey(string tool, bool atLair, float lairDistance)
        {
            var session = _horrorSession;
            if (session.Threat == HorrorThreat.Hunting) return tool == "incense" ? "shaman.horror.incense_wait" : "shaman.horror.busy";
            if (session.Sealed) return "shaman.horror.sealed_done";
            if ((tool == "flour" && session.HasTrace) || (tool == "mirror" && session.HasReflection)) return "shaman.horror.already";
            if (tool == "bell" || tool == "drum") return "shaman.horror.too_fast";
            if (tool == "incense")
            {
                if (session.Evidence != 3) return "shaman.horror.incense_early";
                if (session.SealStep != 0) return "shaman.horror.already";
                // Incense at the lair in the right stage returns null, since holding it there is
                // the correct action.
                return atLair ? null : "shaman.horror.incense_far";
            }
            return lairDistance < 6 ? "shaman.horror.nothing_near" : lairDistance < 14 ? "shaman.horror.nothing_warm" : "shaman.horror.nothing_far";
        }

        /// <summary>
        /// Every client shows the spirit for 1.5 s after a reflection.
        /// </summary>
        [ObserversRpc]
        private void ObserversHorrorGlimpseRpc()
        {
            _horrorGlimpseUntil = Time.time + 1.5f;
        }

        /// <summary>
        /// A participant can act only with a found avatar whose PlayerCombat is in the Fine state.
        /// This gate is used by RPCs, perception, attacks and the all-down count.
        /// </summary>
        private bool CanHorrorAct(int id) {
            IPlayerAvatar avatar;
            PlayerCombat combat;
            return _context != null && _context.TryGetAvatar(id, out avatar) && ((Component)avatar).TryGetComponent(out combat) && combat.State == FighterState.Fine;
        }

        /// <summary>
        /// Server horror step. Frame time builds up until at least 0.1 s, and the step is capped at
        /// 0.3 s. For example, two 0.05 s frames give one 0.1 s step, while one 0.5 s frame gives a
        /// 0.3 s step. The clocks themselves advance by the full frame time.
        /// </summary>
        private void TickHorror(float deltaTime)
        {
            if (_horrorSession == null || _context == null || Ended) return;
            _horrorClock += deltaTime; _elapsed += deltaTime; _horrorTick += deltaTime;
            if (_horrorTick < 0.1f) return;
            var step = Mathf.Min(_horrorTick, 0.3f); _horrorTick = 0;
            // awake is true when an able player is outside the van. anyShrine is true when an able
            // player with an open use window holds incense within 3.5 m of the lair with a clear
            // line.
            var awake = false; var active = 0; var anyShrine = false;
            foreach (var id in _context.Participants)
            {
                IPlayerAvatar avatar;
                if (CanHorrorAct(id) && _context.TryGetAvatar(id, out avatar))
                {
                    active++;
                    if (!_location.InVan(avatar.Position)) awake = true;
                    float until;
                    if (_horrorUsing.TryGetValue(id, out until) && until >= _horrorClock && Vector3.Distance(avatar.Position, _horrorLair.Value) < DislikeRadius)
                    {
                        var prop = ServerHeldHorrorTool(id);
                        if (prop != null && prop.ToolId == "incense" && HorrorLineClear(avatar.Position + Vector3.up, _horrorLair.Value + Vector3.up, ((Component)avatar).transform)) anyShrine = true;
                    }
                }
            }
            // Counts continuous time with nobody able to act. One able player resets it to 0.
            _horrorAllDown = active == 0 ? _horrorAllDown + step : 0;
            // Three seconds with everyone down ends the case as a rampage.
            if (_horrorAllDown >= 3) { End(OutcomeRampage, ActivityStopReason.Finished); return; }
            var previousThreat = _horrorSeenThreat;
            // The session ticks first, so door handling and the threat checks below see this
            // step's threat.
            _horrorSession.Tick(step, awake);
            TickHuntDoors();
            // HoldIncense returns true when the incense stage completes, and the toast goes to
            // everyone.
            if (_horrorSession.HoldIncense(step, anyShrine)) ObserversToastRpc("shaman.horror.incense_done");
            if (previousThreat != _horrorSession.Threat)
            {
                _horrorSeenThreat = _horrorSession.Threat;
                // A warning moves the spirit to an ambush point near players. Recovery moves the
                // spirit and also the lair, which resets evidence.
                if (_horrorSession.Threat == HorrorThreat.Warning) { RelocateSpirit(); PlaySound(1, _horrorPosition.Value); ObserversToastRpc("shaman.horror.warning"); }
                else if (_horrorSession.Threat == HorrorThreat.Recovering) { RelocateSpirit(); MoveLair(); }
                if (_horrorSession.Threat == HorrorThreat.Hunting) _statHunts.Value = Bump(_statHunts.Value);
                // Lights go out for the whole hunt and come back when it ends.
                SetLights(_horrorSession.Threat == HorrorThreat.Hunting);
            }
            // During a hunt the spirit moves only once its repel time is used up. During a warning
            // it stands still. Otherwise it roams.
            if (_horrorSession.Threat == HorrorThreat.Hunting) { if (_horrorSession.RepelledLeft <= 0) MoveHorrorSpirit(step); }
            else if (_horrorSession.Threat != HorrorThreat.Warning) RoamHorrorSpirit(step);
            SyncHorror();
            // Horror mode has a fixed limit of 720 s, separate from the case time limit used in
            // classic mode.
            if (_elapsed >= 720) End(OutcomeTimeout, ActivityStopReason.TimeUp);
        }

        /// <summary>
        /// Chases the perceived target, or roams when memory has none. An attack needs both the
        /// remembered point and the real avatar within 1.5 m, the attack cooldown passed, the
        /// target able to act, outside the van and in clear line. A downed player drops what they
        /// hold.
        /// </summary>
        private void MoveHorrorSpirit(float seconds)
        {
            var spirit = _horrorPosition.Value; int target; Vector3 observed;
            if (!ObserveHunt(out target, out observed)) { RoamHorrorSpirit(seconds); return; }
            var distance = Vector3.Distance(spirit, observed);
            var toward = observed - spirit; toward.y = 0;
            IPlayerAvatar targetAvatar;
            if (distance < 1.5f && _horrorClock >= _horrorAttackReady && _context.TryGetAvatar(target, out targetAvatar) && CanHorrorAct(target) && !_location.InVan(targetAvatar.Position) && Vector3.Distance(spirit, targetAvatar.Position) < 1.5f && HorrorLineClear(spirit + Vector3.up, targetAvatar.Position + Vector3.up, ((Component)targetAvatar).transform))
            {
                // A 3 s cooldown on the horror clock between downs.
                _horrorAttackReady = _horrorClock + 3;
                _statDowns.Value = Bump(_statDowns.Value);
                ObserversSpectralCueRpc(4, observed + Vector3.up * 0.8f);
                // ServerSpiritDown is given 120 in whatever unit PlayerCombat uses. The return
                // skips chasing on the attack step.
                var combat = ((Component)targetAvatar).GetComponent<PlayerCombat>(); ((Component)targetAvatar).GetComponent<PropGrabber>()?.Release(); combat.ServerSpiritDown(120); return;
            }
            FolkloreHuntEffects(observed, seconds);
            // Chase speed is the config value, or 5.2 without config, times the tuning's chase
            // scale.
            StepHorrorSpirit(observed, (_config != null ? _config.HorrorChaseSpeed : 5.2f) * _horrorTuning.ChaseSpeedScale, seconds);
        }

        /// <summary>
        /// Picks a new roam point when there is none, when the 6 to 12 s timer runs out, or when
        /// the spirit is within 0.7 m horizontally. Clearing _horrorPathReady forces a replan
        /// toward the new point. The speed is the config roam speed, or 2.8.
        /// </summary>
        private void RoamHorrorSpirit(float seconds)
        {
            var spirit = _horrorPosition.Value;
            var aim = _horrorRoamTarget - spirit; aim.y = 0;
            if (!_horrorHasRoam || _horrorClock >= _horrorRoamUntil || aim.magnitude < 0.7f)
            {
                _horrorHasRoam = TryPickRoamPoint(out _horrorRoamTarget);
                _horrorRoamUntil = _horrorClock + UnityEngine.Random.Range(6f, 12f);
                _horrorPathReady = 0;
            }
            if (_horrorHasRoam) StepHorrorSpirit(_horrorRoamTarget, _config != null ? _config.HorrorRoamSpeed : 2.8f, seconds);
        }

        /// <summary>
        /// Up to 10 random tries. During a hunt with memory, points are 3 to 6 m from the last
        /// known position, so the spirit searches near it. Otherwise they are 3 to 14 m from the
        /// lair. A point must sample onto the NavMesh within 3 m, lie at the location and be
        /// outside the van. On failure it returns the lair and false.
        /// </summary>
        private bool TryPickRoamPoint(out Vector3 point)
        {
            for (var i = 0; i < 10; i++)
            {
                var memoryActive = _horrorSession != null && _horrorSession.Threat == HorrorThreat.Hunting && _huntMemory.HasObservation;
                NavMeshHit hit;
                if (UnityEngine.AI.NavMesh.SamplePosition((memoryActive ? _huntMemory.LastPosition : _horrorLair.Value) + Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0) * Vector3.forward * UnityEngine.Random.Range(3f, memoryActive ? 6f : 14f), out hit, 3f, ~0)
                    && AtLocation(hit.position) && !_location.InVan(hit.position)) { point = hit.position; return true; }
            }
            point = _horrorLair.Value;
            return false;
        }

        /// <summary>
        /// Moves the spirit to an ambush point. Of 30 candidates, even ones are placed min..max
        /// from a random living player (default 9..18 m) and odd ones 3..max from the lair. Each
        /// needs a complete NavMesh path to one player position chosen up front. Score =
        /// min(nearest distance, max) − 6 if any player sees it − 30 if closer than 0.85 × min. For
        /// example, 12 m unseen scores 12, 20 m seen scores 18 − 6 = 12, and 7 m scores −23.
        /// </summary>
        private void RelocateSpirit()
        {
            var minDistance = _config != null ? _config.HorrorAmbushMin : 9f; var maxDistance = _config != null ? _config.HorrorAmbushMax : 18f;
            // Any old path and roam goal are dropped, even if no new point is found.
            _horrorCorners = new Vector3[0]; _horrorPathReady = 0; _horrorHasRoam = false;
            if (_context == null) return;
            var bestPoint = Vector3.zero; var bestScore = float.NegativeInfinity;
            var livingPath = RandomLivingPosition();
            var path = new UnityEngine.AI.NavMeshPath();
            for (var outer = 0; outer < 30; outer++)
            {
                var basePoint = outer % 2 == 0 ? RandomLivingPosition() : _horrorLair.Value;
                // Stops the search when no able player exists; odd candidates can never be scored
                // then either, because livingPath is also null.
                if (basePoint == null) break;
                var desired = outer % 2 == 0 ? UnityEngine.Random.Range(minDistance, maxDistance) : UnityEngine.Random.Range(3f, maxDistance);
                NavMeshHit hit, destination;
                if (UnityEngine.AI.NavMesh.SamplePosition(basePoint.Value + Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0) * Vector3.forward * desired, out hit, 3f, ~0)
                    && AtLocation(hit.position) && !_location.InVan(hit.position)
                    && livingPath.HasValue && UnityEngine.AI.NavMesh.SamplePosition(livingPath.Value, out destination, 3f, ~0)
                    && UnityEngine.AI.NavMesh.CalculatePath(hit.position, destination.position, ~0, path)
                    && path.status == UnityEngine.AI.NavMeshPathStatus.PathComplete)
                {
                    bool seen; var distance = NearestLivingDistance(hit.position, out seen);
                    var score = Mathf.Min(distance, maxDistance) - (seen ? 6 : 0) - (distance < minDistance * 0.85f ? 30 : 0);
                    if (score > bestScore) { bestScore = score; bestPoint = hit.position; }
                }
            }
            // When no candidate passes, the spirit stays where it is. A chosen point is lifted
            // 0.05 m.
            if (bestScore > float.NegativeInfinity)
            {
                bestPoint.y += 0.05f; _horrorPosition.Value = bestPoint;
            }
        }

        /// <summary>
        /// Moves the lair to another anchor. It prefers anchors 6 to 60 m away, then any 6 m or
        /// more away, then any other anchor outside the van. It resets session evidence and clears
        /// _found, so clients rebuild their markers because the list shrank.
        /// </summary>
        private void MoveLair()
        {
            // Needs at least two anchors, since the current one is excluded.
            if (_anchors == null || _anchors.Length < 2 || _horrorSession == null) return;
            var options = new List<int>();
            var acrossCove = new List<int>();
            var anyOption = new List<int>();
            for (var i = 0; i < _anchors.Length; i++)
            {
                if (i == _horrorLairAnchor || _anchors[i] == null || _location.InVan(_anchors[i].position)) continue;
                anyOption.Add(i);
                var distance = Vector3.Distance(_anchors[i].position, _horrorLair.Value);
                if (distance >= 6f) acrossCove.Add(i);
                if (distance >= 6f && distance <= 60f) options.Add(i);
            }
            var candidates = options.Count > 0 ? options : acrossCove.Count > 0 ? acrossCove : anyOption;
            if (candidates.Count == 0) return;
            _horrorLairAnchor = candidates[UnityEngine.Random.Range(0, candidates.Count)];
            _horrorLair.Value = _anchors[_horrorLairAnchor].position;
            _horrorSession.ResetEvidence(); _statLairMoves.Value = Bump(_statLairMoves.Value); _found.Clear();
            ObserversToastRpc("shaman.horror.lair_moved"); ObserversUiSoundRpc(9);
        }

        /// <summary>
        /// Remaining flour or mirror uses from the synced counts; other tools report 0.
        /// </summary>
        public int HorrorProbesLeft(string tool)
        {
            return tool == "flour" ? _horrorFlour.Value : tool == "mirror" ? _horrorMirror.Value : 0;
        }

        /// <summary>
        /// Picks a random able player, preferring those outside the van and falling back to those
        /// inside it. Null means nobody can act.
        /// </summary>
        private System.Nullable<Vector3> RandomLivingPosition()
        {
            var spares = new List<Vector3>();
            foreach (var id in _context.Participants)
            {
                IPlayerAvatar playerAvatar;
                if (CanHorrorAct(id) && _context.TryGetAvatar(id, out playerAvatar) && !_location.InVan(playerAvatar.Position)) spares.Add(playerAvatar.Position);
            }
            if (spares.Count == 0) foreach (var id in _context.Participants) { IPlayerAvatar playerAvatar; if (CanHorrorAct(id) && _context.TryGetAvatar(id, out playerAvatar)) spares.Add(playerAvatar.Position); }
            return spares.Count == 0 ? (System.Nullable<Vector3>)null : spares[UnityEngine.Random.Range(0, spares.Count)];
        }
        /// <summary>
        /// Distance to the nearest able player, or +infinity when there is none. seen is true if
        /// any able player, not just the nearest, has a clear line to the point.
        /// </summary>
        private float NearestLivingDistance(Vector3 point, out bool seen)
        {
            var nearest = float.PositiveInfinity; seen = false;
            foreach (var id in _context.Participants)
            {
                IPlayerAvatar playerAvatar;
                if (!CanHorrorAct(id) || !_context.TryGetAvatar(id, out playerAvatar)) continue;
                nearest = Mathf.Min(nearest, Vector3.Distance(point, playerAvatar.Position)); if (HorrorLineClear(point + Vector3.up, playerAvatar.Position + Vector3.up, ((Component)playerAvatar).transform)) seen = true;
            }
            return nearest;
        }

        /// <summary>
        /// A ray from one point to the other, ignoring triggers and layer 2. The line counts as
        /// clear if nothing is hit, or if the hit belongs to the given actor's hierarchy, so a
        /// target's own body does not block it. With a null actor, any hit blocks.
        /// </summary>
        private static bool HorrorLineClear(Vector3 from, Vector3 to, Transform actor)
        {
            var direction = to - from;
            RaycastHit hit;
            if (!UnityEngine.Physics.Raycast(from, direction.normalized, out hit, direction.magnitude, ~4, QueryTriggerInteraction.Ignore)) return true;
            return actor != null && (hit.transform == actor || hit.transform.IsChildOf(actor));
        }

        /// <summary>
        /// Moves the spirit one horizontal step toward a target. It follows NavMesh path corners,
        /// replanned at most every 0.5 s, and falls back to a straight line when no path is found.
        /// It then tries steering angles with a 0.3 m sphere cast and takes the first clear
        /// direction. If all are blocked, it does not move.
        /// </summary>
        private void StepHorrorSpirit(Vector3 targetPosition, float speed, float seconds)
        {
            var position = _horrorPosition.Value;
            var aim = targetPosition - position; aim.y = 0;
            // Within 0.1 m horizontally the spirit stops.
            if (aim.sqrMagnitude < 0.01f) return;
            var direction = aim.normalized;
            if (_horrorClock >= _horrorPathReady)
            {
                _horrorPathReady = _horrorClock + 0.5f;
                _horrorPath ??= new UnityEngine.AI.NavMeshPath();
                NavMeshHit from, to;
                // Both ends must sample onto the NavMesh within 2 m. Corner 0 is the start point,
                // so following begins at corner 1.
                if (UnityEngine.AI.NavMesh.SamplePosition(position, out from, 2f, ~0) && UnityEngine.AI.NavMesh.SamplePosition(targetPosition, out to, 2f, ~0)
                    && UnityEngine.AI.NavMesh.CalculatePath(from.position, to.position, ~0, _horrorPath))
                {
                    _horrorCorners = _horrorPath.corners; _horrorCorner = 1;
                }
                else _horrorCorners = new Vector3[0];
            }
            while (_horrorCorner < _horrorCorners.Length && Vector3.Distance(position, _horrorCorners[_horrorCorner]) < 0.35f) _horrorCorner++;
            if (_horrorCorner < _horrorCorners.Length)
            {
                aim = _horrorCorners[_horrorCorner] - position; aim.y = 0;
                if (aim.sqrMagnitude > 0.001f) direction = aim.normalized;
            }
            // The step is capped at the distance to the current corner or target, so it never
            // overshoots. For example, speed 5.2 over 0.2 s gives 1.04 m.
            var step = Mathf.Min(speed * seconds, aim.magnitude);
            foreach (var angle in HorrorSteeringAngles)
            {
                var stepDirection = Quaternion.Euler(0, angle, 0) * direction;
                RaycastHit hit;
                // The cast starts 1 m up and reaches 0.15 m past the step, leaving a small margin
                // before walls.
                if (UnityEngine.Physics.SphereCast(position + Vector3.up, 0.3f, stepDirection, out hit, step + 0.15f, ~4, QueryTriggerInteraction.Ignore)) continue;
                var next = position + stepDirection * step;
                NavMeshHit surface;
                // The new point snaps to the NavMesh height within 0.8 m, plus 0.05, so the spirit
                // follows slopes and stairs.
                if (UnityEngine.AI.NavMesh.SamplePosition(next, out surface, 0.8f, ~0)) next.y = surface.position.y + 0.05f;
                _horrorPosition.Value = next;
                return;
            }
        }

        /// <summary>
        /// Client presentation each frame. It pushes door state, rebuilds visuals on a revision
        /// change and hides non-drive rite buttons while horror runs. It drives lighting, spectral
        /// effects, breathing audio and the spirit model. visible needs this client to be a
        /// participant whose own player is at the location.
        /// </summary>
        private void UpdateHorrorVisual()
        {
            PresentHuntDoors();
            if (_horrorRunner == null) _horrorRunner = GetComponent<ActivityRunner>();
            CheckSpectralRevision();
            if (_horrorButtonsLocation != _location)
            {
                _horrorButtonsLocation = _location;
                _horrorButtons = _location != null ? _location.GetComponentsInChildren<ShamanRiteButton>(true) : new ShamanRiteButton[0];
            }
            foreach (var button in _horrorButtons)
                if (button != null && !button.IsDriveButton && button.gameObject.activeSelf == HorrorActive) button.gameObject.SetActive(!HorrorActive);
            var visible = HorrorActive && Outcome == OutcomeNone && _horrorRunner.IsLocalParticipant;
            var ownConnection = ClientManager != null && ClientManager.Connection != null ? ClientManager.Connection.FirstObject : null;
            visible = visible && ownConnection != null && AtLocation(ownConnection.transform.position);
            UpdateHorrorLighting(visible);
            UpdateSpectralPresentation(visible);
            var shown = HorrorActive && Outcome == OutcomeNone && _horrorRunner.IsLocalParticipant && (Time.time < _horrorGlimpseUntil ||
                _horrorThreat.Value == (byte)HorrorThreat.Hunting || _horrorThreat.Value == (byte)HorrorThreat.Warning && Mathf.Sin(Time.time * 9) > 0.4f);
            if (_horrorAudio == null & visible && _horrorBreathing != null)
            {
                _horrorAudio = new GameObject("ShamanHorrorBreathing").AddComponent<AudioSource>();
                // Looping 3D breathing sound, audible from 1.5 m out to 22 m.
                _horrorAudio.clip = _horrorBreathing; _horrorAudio.loop = true; _horrorAudio.spatialBlend = 1; _horrorAudio.minDistance = 1.5f; _horrorAudio.maxDistance = 22; _horrorAudio.Play();
            }
            if (_horrorAudio != null)
            {
                _horrorAudio.gameObject.SetActive(visible);
                _horrorAudio.transform.position = _horrorPosition.Value + Vector3.up;
                // Louder while hunting: 0.65 against 0.25.
                _horrorAudio.volume = _horrorThreat.Value == (byte)HorrorThreat.Hunting ? 0.65f : 0.25f;
            }
            if (_horrorVisual == null & shown && SpectralPrefab != null)
            {
                _horrorVisual = Instantiate(SpectralPrefab);
                _spectralVisual = _horrorVisual.GetComponent<ShamanGhostVisual>();
                _horrorVisual.name = "ShamanHorrorSpirit"; _horrorVisual.transform.position = _horrorPosition.Value;
            }
            if (_horrorVisual == null) return;
            // A ghost visual keeps the object active and switches visibility itself; a plain
            // prefab is turned on and off instead.
            if (_spectralVisual != null)
            {
                _horrorVisual.SetActive(true);
                _spectralVisual.SetVisible(shown);
            }
            else _horrorVisual.SetActive(shown);
            if (!shown) return;
            var threat = (HorrorThreat)_horrorThreat.Value;
            // During a warning or hunt the model follows the synced spirit position; otherwise it
            // hovers at the lair.
            var target = threat == HorrorThreat.Hunting || threat == HorrorThreat.Warning ? _horrorPosition.Value : _horrorLair.Value;
            var previous = _horrorVisual.transform.position;
            // Eased movement with a small vertical bob. The rate is 60 when more than 4 m away, so
            // the model catches up fast after a relocation, and 12 otherwise.
            var next = Vector3.Lerp(previous, target + Vector3.up * (Mathf.Sin(Time.time * 2) * 0.035f),
                Time.deltaTime * (Vector3.Distance(previous, target) > 4 ? 60 : 12));
            _horrorVisual.transform.position = next;
            var lookDelta = next - previous; lookDelta.y = 0;
            // Faces its direction of travel, but only when it actually moved horizontally.
            if (lookDelta.sqrMagnitude > 0.0001f) _horrorVisual.transform.rotation = Quaternion.LookRotation(lookDelta);
        }

        /// <summary>
        /// On the first active frame with a main camera, this client takes over the scene. It
        /// suppresses the attack hint, ducks music, binds a horror audio mix, enables stamina and
        /// disables jumping, then saves ambient, directional, room and camera settings, darkens the
        /// background and adds a headlamp and a van cabin lamp. When no longer active,
        /// RestoreHorrorLighting undoes all of it.
        /// </summary>
        private void UpdateHorrorLighting(bool active)
        {
            if (active)
            {
                if (!_horrorLightingOwned && Camera.main != null)
                {
                    _horrorLightingOwned = true; _horrorCamera = Camera.main;
                    var localPlayer = ClientManager.Connection.FirstObject;
                    _horrorLocalCombat = localPlayer != null ? localPlayer.GetComponent<PlayerCombat>() : null;
                    // Everything acquired here is released in RestoreHorrorLighting, which keys
                    // off _horrorLightingOwned.
                    if (_horrorLocalCombat != null) _horrorLocalCombat.SuppressAttackHint = true;
                    MusicDuck.Acquire(this);
                    _horrorAudioMix = new GameObject("ShamanHorrorAudioMix").AddComponent<ShamanHorrorAudio>();
                    _horrorAudioMix.Bind(this, _horrorCamera.transform);
                    _horrorLocalMovement = localPlayer != null ? localPlayer.GetComponentInChildren<PlayerMovement>() : null;
                    if (_horrorLocalMovement != null)
                    {
                        _horrorLocalMovement.Stamina.Enabled = true; _horrorLocalMovement.Stamina.Refill(); _horrorLocalMovement.JumpEnabled = false;
                        var barHud = _horrorLocalMovement.GetComponent<StaminaHud>();
                        if (barHud == null) barHud = _horrorLocalMovement.gameObject.AddComponent<StaminaHud>();
                        barHud.Bind(_horrorLocalMovement);
                    }
                    _horrorOldAmbientMode = RenderSettings.ambientMode; _horrorOldAmbient = RenderSettings.ambientLight; _horrorOldReflection = RenderSettings.reflectionIntensity;
                    // Directional lights are captured once, so lights spawned later are neither
                    // dimmed nor restored.
                    _horrorDirectional = UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None).Where(light => light.type == LightType.Directional).ToArray();
                    _horrorDirectionalIntensity = _horrorDirectional.Select(light => light.intensity).ToArray();
                    _horrorDirectionalColor = _horrorDirectional.Select(light => light.color).ToArray();
                    _horrorRoomLights = _lights.Where(light => light != null).ToArray();
                    _horrorRoomIntensity = _horrorRoomLights.Select(light => light.intensity).ToArray();
                    _horrorOldClear = _horrorCamera.clearFlags; _horrorOldBackground = _horrorCamera.backgroundColor;
                    _horrorCamera.clearFlags = CameraClearFlags.SolidColor; _horrorCamera.backgroundColor = new Color(0.025f, 0.035f, 0.055f);
                    _horrorLamp = new GameObject("ShamanHeadlamp").AddComponent<Light>();
                    // The headlamp is a spot light parented to the camera, so it turns with the
                    // view. Its intensity, range and angles come from ShamanConfig.
                    _horrorLamp.transform.SetParent(_horrorCamera.transform, false);
                    _horrorLamp.type = LightType.Spot;
                    _horrorLamp.intensity = _config.FlashlightIntensity; _horrorLamp.range = _config.FlashlightRange;
                    _horrorLamp.spotAngle = _config.FlashlightAngle; _horrorLamp.innerSpotAngle = _config.FlashlightInnerAngle;
                    _horrorLamp.shadows = LightShadows.Soft; _horrorLamp.color = new Color(0.8f, 0.88f, 1f);
                    if (_location.Van != null)
                    {
                        _horrorCabinLamp = new GameObject("ShamanVanLamp").AddComponent<Light>();
                        _horrorCabinLamp.transform.SetParent(_location.Van, false);
                        _horrorCabinLamp.transform.localPosition = new Vector3(0, 2.1f, 0);
                        _horrorCabinLamp.type = LightType.Point; _horrorCabinLamp.range = 4.5f; _horrorCabinLamp.intensity = 1.7f;
                        _horrorCabinLamp.color = new Color(1, 0.73f, 0.4f); _horrorCabinLamp.shadows = LightShadows.Soft;
                    }
                }
            }
            else if (_horrorLightingOwned) RestoreHorrorLighting();
        }

        /// <summary>
        /// Reapplies the darkness every frame while the override is held, after Update. This
        /// overrides other scripts that change ambient light or lights in the same frame. Ambient
        /// is darker while hunting, directional lights go to 0.11 with a cold tint, and room lights
        /// run at 22% of their saved intensity.
        /// </summary>
        private void LateUpdate()
        {
            if (!_horrorLightingOwned) return;
            RenderSettings.ambientMode = AmbientMode.Flat;
            RenderSettings.ambientLight = HorrorThreatState == HorrorThreat.Hunting ? new Color(0.035f, .045f, 0.065f) : new Color(0.08f, .1f, 0.13f);
            RenderSettings.reflectionIntensity = 0.05f;
            for (var i = 0; i < _horrorDirectional.Length; i++)
                if (_horrorDirectional[i] != null) { _horrorDirectional[i].intensity = 0.11f; _horrorDirectional[i].color = new Color(0.48f, .6f, 0.85f); }
            for (var i = 0; i < _horrorRoomLights.Length; i++)
                if (_horrorRoomLights[i] != null) _horrorRoomLights[i].intensity = _horrorRoomIntensity[i] * 0.22f;
        }

        /// <summary>
        /// Undoes UpdateHorrorLighting. The flag makes repeat calls, such as from OnDestroy, do
        /// nothing. Lights destroyed since the save are skipped by the null checks.
        /// </summary>
        private void RestoreHorrorLighting()
        {
            if (!_horrorLightingOwned) return;
            if (_horrorLocalCombat != null) _horrorLocalCombat.SuppressAttackHint = false;
            MusicDuck.Release(this);
            if (_horrorAudioMix != null) { Destroy(_horrorAudioMix.gameObject); _horrorAudioMix = null; }
            if (_horrorLocalMovement != null) { _horrorLocalMovement.Stamina.Enabled = false; _horrorLocalMovement.JumpEnabled = true;
                var barHud = _horrorLocalMovement.GetComponent<StaminaHud>(); if (barHud != null) Destroy(barHud); _horrorLocalMovement = null; }
            RenderSettings.ambientMode = _horrorOldAmbientMode; RenderSettings.ambientLight = _horrorOldAmbient; RenderSettings.reflectionIntensity = _horrorOldReflection;
            for (var i = 0; i < _horrorDirectional.Length; i++) if (_horrorDirectional[i] != null) { _horrorDirectional[i].intensity = _horrorDirectionalIntensity[i]; _horrorDirectional[i].color = _horrorDirectionalColor[i]; }
            for (var i = 0; i < _horrorRoomLights.Length; i++) if (_horrorRoomLights[i] != null) _horrorRoomLights[i].intensity = _horrorRoomIntensity[i];
            if (_horrorCamera != null) { _horrorCamera.clearFlags = _horrorOldClear; _horrorCamera.backgroundColor = _horrorOldBackground; }
            if (_horrorLamp != null) Destroy(_horrorLamp.gameObject);
            if (_horrorCabinLamp != null) Destroy(_horrorCabinLamp.gameObject);
            _horrorLightingOwned = false;
        }

        /// <summary>
        /// Optional catalog that supplies the ghost prefab, smoke material, evidence visuals and
        /// cue bursts.
        /// </summary>
        [SerializeField] private ShamanSpectralCatalog _spectralCatalog;
        public readonly SyncVar<byte> _spectralKind = new SyncVar<byte>();
        /// <summary>
        /// Bumped by BeginSpectral so every client rebuilds its spirit visual, even when the kind
        /// did not change.
        /// </summary>
        public readonly SyncVar<uint> _spectralRevision = new SyncVar<uint>();
        public ShamanGhostKind GhostKind => (ShamanGhostKind)_spectralKind.Value;
        internal ShamanSpectralCatalog SpectralCatalog => _spectralCatalog;
        internal Vector3 SpectralLair => _horrorLair.Value;
        internal Vector3 SpectralPosition => _horrorPosition.Value;
        /// <summary>
        /// Catalog prefab for the current kind, or the serialized fallback prefab when no catalog
        /// is set.
        /// </summary>
        internal GameObject SpectralPrefab => _spectralCatalog != null ? _spectralCatalog.Ghost(GhostKind) : _horrorSpiritPrefab;
        /// <summary>
        /// Client gate for spectral cues and sounds: horror active, no outcome yet, and this client
        /// a participant.
        /// </summary>
        internal bool SpectralVisible => HorrorActive && Outcome == OutcomeNone && _horrorRunner != null && _horrorRunner.IsLocalParticipant;
        /// <summary>
        /// Revision last applied on this client; a mismatch triggers the rebuild in
        /// CheckSpectralRevision.
        /// </summary>
        private uint _shownSpectralRevision;
        private ShamanGhostVisual _spectralVisual;
        private Renderer[] _spectralIncenseRenderers = new Renderer[0];
        private ShamanLocation _spectralBound;
        private Transform _spectralEffectsRoot;
        private ParticleSystem _spectralSmoke, _spectralBreath;
        private ShamanProp _spectralIncenseProp;
        private float _spectralPreviousIncense, _spectralSmokeUntil, _spectralNextBreath;

        /// <summary>
        /// Server: sets the spectral kind from the spirit id (null without a spirit) and bumps the
        /// revision.
        /// </summary>
        private void BeginSpectral()
        {
            _spectralKind.Value = (byte)ShamanSpectralCatalog.KindFor(_spirit != null ? _spirit.Id : null);
            _spectralRevision.Value++;
        }

        /// <summary>
        /// When the revision changes, the old model and effect loops are destroyed.
        /// UpdateHorrorVisual recreates the model from the new prefab when it next needs to show
        /// it.
        /// </summary>
        private void CheckSpectralRevision()
        {
            if (_shownSpectralRevision == _spectralRevision.Value) return;
            _shownSpectralRevision = _spectralRevision.Value;
            if (_horrorVisual != null) Destroy(_horrorVisual);
            _horrorVisual = null; _spectralVisual = null; StopSpectralLoops();
        }

        /// <summary>
        /// True when this client's grabber holds the given prop while spectral visuals are active
        /// here.
        /// </summary>
        internal bool SpectralHeldLocally(ShamanProp prop)
        {
            var local = ClientManager != null && ClientManager.Connection != null ? ClientManager.Connection.FirstObject : null;
            PropGrabber grabber;
            return SpectralVisible && local != null && local.TryGetComponent(out grabber) &&
                grabber.Held != null && grabber.Held.gameObject == prop.gameObject;
        }

        /// <summary>
        /// Client effects. On a location change it finds the incense prop and its prepared-visual
        /// renderers and sets up reflections on mirrors. Markers are shown only to participants at
        /// the location. Smoke, cold breath and headlamp flicker then follow synced state.
        /// </summary>
        private void UpdateSpectralPresentation(bool participant)
        {
            if (_spectralCatalog == null) return;
            if (_spectralBound != _location)
            {
                _spectralBound = _location; _spectralIncenseProp = null;
                foreach (var prop in _props)
                {
                    if (prop == null) continue;
                    // The loop does not stop at the first match, so with several incense props the
                    // last one wins.
                    if (prop.ToolId == "incense")
                    {
                        _spectralIncenseProp = prop;
                        var prepared = prop.transform.Find("PreparedVisual");
                        _spectralIncenseRenderers = prepared != null ? prepared.GetComponentsInChildren<Renderer>() : new Renderer[0];
                    }
                    if (prop.ToolId == "mirror")
                    {
                        var reflection = prop.GetComponent<ShamanMirrorReflection>();
                        if (reflection == null) reflection = prop.gameObject.AddComponent<ShamanMirrorReflection>();
                        reflection.Configure(this, prop, _spectralCatalog);
                    }
                }
            }
            // During horror, evidence markers appear only for local participants at the location.
            if (HorrorActive) foreach (var marker in _markers) if (marker != null && marker.activeSelf != participant) marker.SetActive(participant);
            if (!participant) { StopSpectralLoops(); return; }
            if (_spectralEffectsRoot == null)
            {
                var effects = new GameObject("ShamanSpectralLoops"); effects.transform.SetParent(transform, false); _spectralEffectsRoot = effects.transform;
            }
            // Any rise in synced incense progress keeps smoke on for 0.5 s, so remote burning is
            // seen without input.
            if (_horrorIncense.Value > _spectralPreviousIncense + 0.001f) _spectralSmokeUntil = Time.time + 0.5f;
            _spectralPreviousIncense = _horrorIncense.Value;
            // Local burning also counts while this client holds the incense and presses F, so
            // smoke appears before the server confirms.
            var burning = _spectralIncenseProp != null && SpectralHeldLocally(_spectralIncenseProp) &&
                UnityEngine.InputSystem.Keyboard.current != null && UnityEngine.InputSystem.Keyboard.current.fKey.isPressed;
            if ((_spectralSmokeUntil > Time.time || burning) && _spectralIncenseProp != null)
            {
                if (_spectralSmoke == null) _spectralSmoke = ShamanSpectralEffects.Smoke("IncenseSmoke", _spectralEffectsRoot, _spectralCatalog.Smoke, new Color(0.62f, .73f, .8f, 0.5f), 22, .3f, 48);
                var top = _spectralIncenseProp.transform.position + Vector3.up * 0.13f;
                // The smoke sits on top of the first prepared renderer's bounds, or 0.13 m above
                // the prop without one.
                if (_spectralIncenseRenderers.Length > 0) top = _spectralIncenseRenderers[0].bounds.center + Vector3.up * _spectralIncenseRenderers[0].bounds.extents.y;
                _spectralSmoke.transform.position = top;
                var toward = SpectralLair - top; toward.y = 0;
                // The plume leans toward the lair: up plus 0.55 of the horizontal direction,
                // normalized.
                _spectralSmoke.transform.rotation = Quaternion.LookRotation((Vector3.up + toward.normalized * 0.55f).normalized);
                var emission = _spectralSmoke.emission; emission.enabled = true;
            }
            else if (_spectralSmoke != null) { var emission = _spectralSmoke.emission; emission.enabled = false; }
            // Within 10 m of the lair, eight breath particles puff in front of the camera every
            // 3.8 s.
            if (_horrorCamera != null && Vector3.Distance(_horrorCamera.transform.position, SpectralLair) < 10 && Time.time >= _spectralNextBreath)
            {
                _spectralNextBreath = Time.time + 3.8f;
                if (_spectralBreath == null)
                {
                    _spectralBreath = ShamanSpectralEffects.Smoke("ColdBreath", _spectralEffectsRoot, _spectralCatalog.Smoke, new Color(.7f, .84f, .95f, .2f), 0, .23f, 16);
                    var m = _spectralBreath.main; m.startLifetime = new ParticleSystem.MinMaxCurve(.6f, 1.2f); m.startSpeed = .2f;
                }
                _spectralBreath.transform.SetPositionAndRotation(_horrorCamera.transform.position + _horrorCamera.transform.forward * 0.25f - _horrorCamera.transform.up * 0.13f, _horrorCamera.transform.rotation);
                _spectralBreath.Emit(8);
            }
            // During a warning the headlamp flickers between 3.3 and 6; otherwise it holds at 6.
            if (_horrorLamp != null) _horrorLamp.intensity = HorrorThreatState == HorrorThreat.Warning
                ? 6f * (.55f + .45f * Mathf.Abs(Mathf.Sin(Time.time * 12))) : 6;
        }

        /// <summary>
        /// Bursts run only on clients where spectral visuals are active and a catalog exists.
        /// </summary>
        [ObserversRpc]
        private void ObserversSpectralCueRpc(byte cue, Vector3 position)
        {
            if (_spectralCatalog == null || !SpectralVisible) return;
            ShamanSpectralEffects.Burst(_spectralCatalog, position, cue);
        }

        private GameObject CreateSpectralEvidence(ShamanEvidence evidence, Vector3 position)
        {
            return ShamanSpectralEffects.Evidence(_spectralCatalog, evidence, position);
        }

        /// <summary>
        /// Destroying the root also removes the smoke and breath systems parented to it, so only
        /// the references are cleared.
        /// </summary>
        private void StopSpectralLoops()
        {
            if (_spectralEffectsRoot != null) Destroy(_spectralEffectsRoot.gameObject);
            _spectralEffectsRoot = null; _spectralSmoke = null; _spectralBreath = null;
        }

        /// <summary>
        /// Acceptance bits for the remote tool probe: 1 for bell, 2 for drum.
        /// </summary>
        public readonly SyncVar<byte> _remoteToolProbe = new SyncVar<byte>();
        public readonly SyncVar<bool> _remoteToolProbeSettled = new SyncVar<bool>();
        /// <summary>
        /// Client id driven by the remote probe, or -1 when none is chosen. Only this client's
        /// presses set acceptance bits.
        /// </summary>
        private int _remoteToolProbeClient = -1;
        /// <summary>
        /// Picks the first participant whose player object is not owned by this instance. It
        /// teleports them 5 m in front of the van, puts the tool 1 m above and 1 m further forward,
        /// and tells that client to grab and use it.
        /// </summary>
        private void BeginRemoteToolProbe(string toolId)
        {
            var remote = Enumerable.FirstOrDefault(ServerManager.Clients.Values, c => c.FirstObject != null &&
                !c.FirstObject.IsOwner && _context.Participants.Contains(c.ClientId));
            if (remote == null) return;
            _remoteToolProbeClient = remote.ClientId;
            var player = remote.FirstObject.GetComponent<MineRex.Player.NetworkPlayer>();
            var spawn = _location.Van.position + _location.Van.forward * 5 + Vector3.up * .2f;
            player.ServerTeleport(spawn, _location.Van.rotation);
            var tool = _props.First(p => p.ToolId == toolId).GetComponent<NetworkedPhysicsProp>();
            tool.ServerRestore(spawn + Vector3.up + _location.Van.forward, Quaternion.identity);
            TargetRemoteToolProbeRpc(remote, tool.NetworkObject);
        }

        /// <summary>
        /// Starts the scripted use on the chosen client only.
        /// </summary>
        [TargetRpc]
        private void TargetRemoteToolProbeRpc(NetworkConnection caller, NetworkObject tool)
        {
            StartCoroutine(UseRemoteProbeTool(tool));
        }
        /// <summary>
        /// Waits 0.4 s for the teleport and tool restore to arrive, frees the hand and grabs the
        /// tool. It waits up to 1.5 s for the hold, presses once only if the held prop is the tool,
        /// then lets go 0.2 s later.
        /// </summary>
        private System.Collections.IEnumerator UseRemoteProbeTool(NetworkObject tool)
        {
            yield return new WaitForSeconds(0.4f);
            var local = ClientManager.Connection.FirstObject;
            if (local == null || tool == null) yield break;
            var hand = local.GetComponent<PropGrabber>(); hand.Release();
            tool.GetComponent<GrabbableProp>().Interact(new InteractionContext(local.gameObject, tool.transform.position));
            var until = Time.time + 1.5f;
            while (hand.Held == null && Time.time < until) yield return null;
            if (hand.Held == tool.GetComponent<GrabbableProp>()) RequestHorrorUse(true, false);
            yield return new WaitForSeconds(0.2f);
            hand.Release();
        }

        /// <summary>
        /// Outcome codes stored in _outcome; OutcomeNone means the case is still running.
        /// </summary>
        public const byte OutcomeNone = 0;
        public const byte OutcomeSolved = 1;
        public const byte OutcomeRampage = 2;
        public const byte OutcomeTimeout = 3;
        public const byte OutcomeLeft = 4;
        /// <summary>
        /// 255 marks that no fake evidence has been planted.
        /// </summary>
        public const byte NoEvidence = 255;
        public const string ThermosItem = "thermos";

        /// <summary>
        /// Evidence and offerings are checked every 0.25 s instead of every tick.
        /// </summary>
        private const float CheckInterval = 0.25f;
        private const float RevealRadius = 2.2f;
        private const float ColdRadius = 3f;
        /// <summary>
        /// Also the horror radius for lair tool use and incense holding.
        /// </summary>
        private const float DislikeRadius = 3.5f;
        private const float DislikeCooldown = 10f;
        private const float IncenseInner = 0.6f;
        private const float IncenseOuter = 3.2f;
        /// <summary>
        /// Horizontal metres a player may drift during a silence before it breaks.
        /// </summary>
        private const float SilenceMoveLimit = 0.5f;
        private const float LightsOutSeconds = 6f;
        private const float OfferingRestSpeed = 0.4f;
        /// <summary>
        /// Seconds ServerTick waits for the case location scene before giving up with an error.
        /// </summary>
        private const float LocationWaitSeconds = 20f;
        private const float VoteSeconds = 20f;

        /// <summary>
        /// Content pack id looked up first. LoadPack falls back to the first pack of the shamans
        /// type.
        /// </summary>
        [Tooltip("Встроенный пак дел (id в ContentRegistry)")]
        [SerializeField] private string _packId = "gallebex.first-calls";
        [Tooltip("Материалы меток улик по ShamanEvidence (холод, следы, звон, отражение, дым, беспорядок)")]
        [SerializeField] private Material[] _markerMaterials = new Material[6];
        [SerializeField] private ShamanConfig _config;

        public readonly SyncVar<string> _caseId = new SyncVar<string>(string.Empty);
        public readonly SyncVar<string> _chosenCaseId = new SyncVar<string>(string.Empty);
        /// <summary>
        /// Classic anger rounded to 0.1. In horror mode SyncHorror writes session pressure here.
        /// </summary>
        public readonly SyncVar<float> _anger = new SyncVar<float>();
        public readonly SyncVar<byte> _outcome = new SyncVar<byte>();
        public readonly SyncVar<string> _revealedSpirit = new SyncVar<string>(string.Empty);
        public readonly SyncVar<bool> _lightsOut = new SyncVar<bool>();
        public readonly SyncVar<byte> _riteStep = new SyncVar<byte>();
        public readonly SyncVar<byte> _teaLeft = new SyncVar<byte>();
        /// <summary>
        /// Synced evidence marks. Clients add markers for new entries and rebuild all of them when
        /// the list shrinks.
        /// </summary>
        public readonly SyncList<ShamanEvidenceMark> _found = new SyncList<ShamanEvidenceMark>();

        /// <summary>
        /// Client id of the possessed player, revealed after the vote; -1 until then.
        /// </summary>
        public readonly SyncVar<int> _possessedReveal = new SyncVar<int>(-1);
        public readonly SyncVar<byte> _fakeEvidence = new SyncVar<byte>(NoEvidence);
        public readonly SyncVar<bool> _voting = new SyncVar<bool>();
        public readonly SyncVar<float> _voteLeft = new SyncVar<float>();
        public readonly SyncVar<byte> _voteResult = new SyncVar<byte>();

        /// <summary>
        /// Localized message key raised on this client by the toast RPCs or by LocalToast.
        /// </summary>
        public event Action<string> Toast;

        private ShamanLocation _location;
        private ActivityContext _context;
        private ShamanPack _pack;
        private ShamanCase _case;
        private ShamanCaseSetup _setup;
        private SpiritDefinition _spirit;
        private SpiritBrain _brain;
        private RiteTracker _tracker;
        private ShamanPack _clientPack;
        private NetworkObject _networkObject;
        private float _elapsed;
        /// <summary>
        /// Number of _found entries this client has already processed into markers.
        /// </summary>
        private int _shownMarks;
        private bool _fakePlanted;
        private ActivityStopReason _pendingReason;
        private bool _localPossessed;

        private float _checkTimer;
        private float _dislikeUntil;
        private float _lightsOutUntil;
        private float _incenseAngle;
        private float _huntTimer;
        /// <summary>
        /// Players the sanity component reports as hunted, refilled on every classic tick.
        /// </summary>
        private readonly List<int> _hunted = new List<int>();
        /// <summary>
        /// Forced target for the next throw or push while TickSanity performs a hunt action; -1
        /// otherwise.
        /// </summary>
        private int _huntTarget = -1;

        private int _possessedId = -1;
        /// <summary>
        /// Voter id to suspect id; a later vote overwrites an earlier one.
        /// </summary>
        private readonly Dictionary<int, int> _votes = new Dictionary<int, int>();
        private int _caseIndex = -1;
        private bool _awaitingLocation;
        private float _locationWait;
        private UnityEngine.Transform[] _anchors = new UnityEngine.Transform[0];
        private UnityEngine.Transform _hearth;
        private float _hearthRadius = 1.6f;
        private UnityEngine.Transform _aalCenter;
        private float _aalRadius = 20f;
        private UnityEngine.Light[] _lights = new UnityEngine.Light[0];
        private ShamanProp[] _props = new ShamanProp[0];
        /// <summary>
        /// Moves per prop category, counted by MoveProp and used by Mess evidence.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, int> _moved = new System.Collections.Generic.Dictionary<string, int>();
        /// <summary>
        /// Offerings already counted, so a resting item triggers its rite action once until it
        /// leaves the hearth.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<ShamanProp> _offered = new System.Collections.Generic.HashSet<ShamanProp>();
        private readonly System.Collections.Generic.List<SpiritAction> _actions = new System.Collections.Generic.List<SpiritAction>();
        /// <summary>
        /// NaN means no previous incense angle sample.
        /// </summary>
        private float _incensePrevious = float.NaN;
        /// <summary>
        /// Remaining silence seconds, or −1 when no silence is running.
        /// </summary>
        private float _silenceLeft = -1f;
        private readonly System.Collections.Generic.Dictionary<int, UnityEngine.Vector3> _silenceStart = new System.Collections.Generic.Dictionary<int, UnityEngine.Vector3>();
        private readonly System.Random _random = new System.Random();
        private readonly System.Collections.Generic.List<UnityEngine.GameObject> _markers = new System.Collections.Generic.List<UnityEngine.GameObject>();

        public string Id => ActivityId;
        public string CaseId => _caseId.Value;
        public string ChosenCaseId => _chosenCaseId.Value;
        public float Anger => _anger.Value;
        public SpiritMood Mood => _config != null ? SpiritBrain.MoodFor(_anger.Value, _config) : SpiritMood.Calm;
        public byte Outcome => _outcome.Value;
        public string RevealedSpirit => _revealedSpirit.Value;
        public int RiteStep => _riteStep.Value;
        public int TeaLeft => _teaLeft.Value;
        public IReadOnlyList<ShamanEvidenceMark> Found => _found;
        public bool IsNetworkSpawned => _networkObject != null && _networkObject.IsSpawned;
        public bool IsLocalPossessed => _localPossessed;
        public bool CanPlantFake => _localPossessed && _fakeEvidence.Value == NoEvidence && _outcome.Value == OutcomeNone;
        public bool IsVoting => _voting.Value;
        public float VoteLeft => _voteLeft.Value;
        public int PossessedReveal => _possessedReveal.Value;
        public byte VoteResult => _voteResult.Value;
        public byte FakeEvidence => _fakeEvidence.Value;
        internal bool QuietForTests { get; set; }
        internal SpiritDefinition ServerSpirit => _spirit;
        internal ShamanCaseSetup ServerSetup => _setup;
        internal Transform Hearth => _hearth;
        internal IReadOnlyList<Transform> EvidenceAnchors => _anchors;
        internal IReadOnlyList<ShamanProp> Props => _props;

        /// <summary>
        /// Clients load the pack lazily on first use. Load errors are discarded, and a failed load
        /// stays null and retries on the next access.
        /// </summary>
        public ShamanPack ClientPack
        {
            get
            {
                if (_clientPack == null) _clientPack = LoadPack(new List<string>());
                return _clientPack;
            }
        }

        public ShamanCase CurrentCase => ClientPack?.FindCase(_caseId.Value);
        public ShamanCase ChosenCase => ClientPack?.FindCase(_chosenCaseId.Value);

        public static bool IsLocationAvailable(string locationId)
        {
            return Application.CanStreamedLevelBeLoaded(ShamanIds.LocationScene(locationId));
        }

        /// <summary>
        /// The server's next case is used when known; clients fall back to the synced chosen case.
        /// </summary>
        public string ArenaScene => ShamanIds.LocationScene(LocationOf(ServerNextCase ?? ChosenCase));

        /// <summary>
        /// Null when no pack is loaded or the index is out of range.
        /// </summary>
        private ShamanCase ServerNextCase =>
            _pack == null || _caseIndex < 0 || _caseIndex >= _pack.Cases.Count ? null : _pack.Cases[_caseIndex];

        private static string LocationOf(ShamanCase shamanCase)
        {
            return ShamanCaseChoice.LocationOf(shamanCase);
        }

        /// <summary>
        /// Out-of-range indexes, including −1, leave the chosen case unchanged.
        /// </summary>
        private void Choose(int index)
        {
            if (_pack == null || index < 0 || index >= _pack.Cases.Count) return;
            _caseIndex = index;
            _chosenCaseId.Value = _pack.Cases[index].Id;
        }

        /// <summary>
        /// Loads the pack once on the server and clamps the starting case index. Both the current
        /// and chosen case ids are synced, so lobby UI has something to show.
        /// </summary>
        public override void OnStartServer()
        {
            base.OnStartServer();
            _pack = LoadPack(new List<string>());
            if (_pack != null && _pack.Cases.Count > 0)
            {
                _caseIndex = Mathf.Clamp(_caseIndex, 0, _pack.Cases.Count - 1);
                _caseId.Value = _pack.Cases[_caseIndex].Id;
                Choose(_caseIndex);
            }
        }

        /// <summary>
        /// Clearing _brain makes Ended and IsCaseRunning false until BeginCase builds a new one. If
        /// the location scene is not loaded yet, ServerTick keeps retrying the bind for up to 20 s.
        /// </summary>
        public void ServerStart(ActivityContext context)
        {
            _context = context;
            _brain = null;
            _locationWait = 0;
            _awaitingLocation = false;
            if (_pack != null && (_caseIndex < 0 || _caseIndex >= _pack.Cases.Count)) _caseIndex = 0;
            if (BindLocation(LocationOf(ServerNextCase))) { BeginCase(); return; }
            _awaitingLocation = true;
        }

        /// <summary>
        /// Builds a fresh case. It reloads the pack to collect errors, requires evidence anchors
        /// and generates a setup from a random seed, the anchor count and the player count. From
        /// that it creates the spirit brain and rite tracker and resets all classic state.
        /// Possession, prop homes and lights are set up before BeginHorror, which may override
        /// possession.
        /// </summary>
        private void BeginCase()
        {
            var context = _context;
            var errors = new List<string>();
            _pack = LoadPack(errors);
            // A missing pack, empty case list or location without anchors ends the activity with
            // an error instead of starting.
            if (_pack == null || _pack.Cases.Count == 0 || _anchors.Length == 0)
            {
                UnityEngine.Debug.LogError("[Activity] " + Id + ": пак дел не загрузился или нет точек улик: " + string.Join("; ", errors), this);
                context.Finish(ActivityStopReason.Error);
                return;
            }
            if (_caseIndex < 0 || _caseIndex >= _pack.Cases.Count) _caseIndex = 0;
            _case = _pack.Cases[_caseIndex];
            _caseId.Value = _case.Id;
            // The same seed drives both setup generation and the spirit brain.
            var seed = UnityEngine.Random.Range(1, int.MaxValue);
            string error;
            _setup = ShamanCaseSetup.Generate(_pack, _case, seed, _anchors.Length, context.Participants.Count, out error);
            if (_setup == null)
            {
                UnityEngine.Debug.LogError("[Activity] " + Id + ": " + error, this);
                context.Finish(ActivityStopReason.Error);
                return;
            }
            _spirit = _pack.FindSpirit(_setup.SpiritId);
            _brain = new SpiritBrain(_config, _spirit, _case.AngerPerMinute, seed);
            ShamanSanity sanity;
            if (TryGetComponent(out sanity)) sanity.ServerReset(context.Participants);
            // Tea sips are clamped to 0..255 to fit the byte SyncVar.
            _teaLeft.Value = (byte)Mathf.Clamp(_config.TeaSips, 0, 255);
            _huntTimer = _config.HuntInterval;
            _huntTarget = -1;
            var candidates = new List<SpiritDefinition>();
            foreach (var spiritId in _case.Spirits) candidates.Add(_pack.FindSpirit(spiritId));
            _tracker = new RiteTracker(_spirit, candidates);
            _elapsed = 0;
            _checkTimer = 0;
            _dislikeUntil = 0;
            _moved.Clear();
            _offered.Clear();
            _found.Clear();
            _incenseAngle = 0;
            _incensePrevious = float.NaN;
            _silenceLeft = -1f;
            _outcome.Value = OutcomeNone;
            _revealedSpirit.Value = string.Empty;
            _anger.Value = 0;
            _riteStep.Value = 0;
            _votes.Clear();
            _fakePlanted = false;
            _fakeEvidence.Value = NoEvidence;
            _possessedReveal.Value = -1;
            _voting.Value = false;
            _voteResult.Value = 0;
            // The possessed player is the participant at the setup's index, or −1 when the index
            // is out of range.
            _possessedId = _setup.PossessedIndex >= 0 && _setup.PossessedIndex < context.Participants.Count ? context.Participants[_setup.PossessedIndex] : -1;
            NetworkConnection possessedConnection;
            if (_possessedId >= 0 && base.ServerManager.Clients.TryGetValue(_possessedId, out possessedConnection)) TargetPossessedRpc(possessedConnection, true);
            SetLights(false);
            ShamanPockets pockets;
            if (TryGetComponent(out pockets)) pockets.ServerClear();
            foreach (var prop in _props)
                if (prop != null && !prop.IsHeld) prop.ResetHome();
            BeginHorror();
            UnityEngine.Debug.Log("[Activity] " + string.Format("{0}: дело «{1}», дух — {2}, логово — точка {3}, ", Id, _case.Title, _spirit.Id, _setup.LairAnchor) +
                string.Format("игроков {0}.", context.Participants.Count));
        }

        /// <summary>
        /// Server tick dispatch, in priority order: waiting for the location, then voting, then
        /// ended, then horror, then classic. In classic mode any step may call End or Rampage, so
        /// Ended is rechecked after each one that can.
        /// </summary>
        public void ServerTick(float deltaTime)
        {
            if (_awaitingLocation && _context != null)
            {
                _locationWait += deltaTime;
                if (BindLocation(LocationOf(ServerNextCase))) { _awaitingLocation = false; BeginCase(); return; }
                if (_locationWait > LocationWaitSeconds)
                {
                    _awaitingLocation = false;
                    UnityEngine.Debug.LogError("[Activity] " + Id + ": не загрузилась локация «" + LocationOf(ServerNextCase) + "».", this);
                    _context.Finish(ActivityStopReason.Error);
                }
                return;
            }
            if (_voting.Value && _context != null) { TickVote(deltaTime); return; }
            if (_context == null || _brain == null || _outcome.Value != OutcomeNone) return;
            if (HorrorActive) { TickHorror(deltaTime); return; }
            _elapsed += deltaTime;
            _actions.Clear();
            // The brain fills _actions and returns true when anger forces a rampage.
            if (_brain.Tick(deltaTime, _actions)) { Rampage(); return; }
            if (TickSanity(deltaTime)) { Rampage(); return; }
            // QuietForTests suppresses the spirit's actions but not sanity or evidence.
            if (!QuietForTests) foreach (var action in _actions) Perform(action);
            if (_lightsOut.Value && _elapsed >= _lightsOutUntil) SetLights(false);
            TrackIncense();
            if (Ended) return;
            TrackSilence(deltaTime);
            if (Ended) return;
            _checkTimer += deltaTime;
            // Evidence and offerings are checked every 0.25 s of accumulated time.
            if (_checkTimer >= CheckInterval)
            {
                _checkTimer = 0;
                CheckEvidence();
                if (Ended) return;
                CheckOfferings();
                if (Ended) return;
            }
            // Anger is published rounded to 0.1, so the SyncVar does not change on every tiny
            // increase.
            _anger.Value = Mathf.Round(_brain.Anger * 10f) / 10f;
            // The case time limit applies only when positive. For example, 15 minutes times out at
            // 900 s.
            if (_case.TimeLimitMinutes > 0 && _elapsed >= _case.TimeLimitMinutes * 60f) End(OutcomeTimeout, ActivityStopReason.TimeUp);
        }

        /// <summary>
        /// A case counts as ended without a context or brain, or once an outcome is set.
        /// </summary>
        private bool Ended => _context == null || _brain == null || _outcome.Value != OutcomeNone;

        /// <summary>
        /// Releases the leaver's silence start, pocket contents and sanity entry.
        /// </summary>
        public void ServerParticipantLeft(int clientId)
        {
            _silenceStart.Remove(clientId);
            ShamanPockets pockets;
            if (TryGetComponent(out pockets)) pockets.ServerDropAll(clientId);
            ShamanSanity sanity;
            if (TryGetComponent(out sanity)) sanity.ServerForget(clientId);
        }

        public void RequestDrinkTea() { ServerDrinkTeaRpc(); }

        /// <summary>
        /// The caller must be a participant within 3 m of the first thermos prop. Each sip uses one
        /// tea charge, calms the horror session by 12 when horror runs, and raises the caller's
        /// sanity.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void ServerDrinkTeaRpc(NetworkConnection caller = null)
        {
            IPlayerAvatar avatar;
            ShamanSanity sanity;
            if (caller == null || !IsCaseRunning || !_context.Participants.Contains(caller.ClientId) ||
                !_context.TryGetAvatar(caller.ClientId, out avatar) || !TryGetComponent(out sanity)) return;
            ShamanProp thermos = null;
            foreach (var prop in _props)
                if (prop != null && prop.ItemId == ThermosItem) { thermos = prop; break; }
            if (thermos == null || Vector3.Distance(thermos.transform.position, avatar.Position) > 3f) return;
            if (_teaLeft.Value == 0) { TargetToastRpc(caller, "shaman.toast.tea_empty"); return; }
            _teaLeft.Value--;
            if (HorrorActive)
            {
                _horrorSession?.Calm(12f);
                SyncHorror();
            }
            sanity.ServerGain(caller.ClientId, _config.TeaSanity);
            TargetToastRpc(caller, "shaman.toast.tea");
        }

        internal void LocalToast(string key) { Toast?.Invoke(key); }

        /// <summary>
        /// True only while a case is in progress with no outcome.
        /// </summary>
        internal bool IsCaseRunning => _context != null && _brain != null && _outcome.Value == OutcomeNone;

        internal Transform LocationRoot => _location != null ? _location.transform : null;

        /// <summary>
        /// Server teardown. It clears spirit-down on every avatar in horror mode, reveals the
        /// spirit, restores lights, drops context and brain so Ended holds, clears possession and
        /// moves on to the next case.
        /// </summary>
        public void ServerStop(ActivityStopReason reason)
        {
            if (HorrorActive && _context != null)
            {
                foreach (var id in _context.Participants)
                {
                    IPlayerAvatar avatar;
                    if (_context.TryGetAvatar(id, out avatar)) ((Component)avatar).GetComponent<PlayerCombat>()?.ServerClearSpiritDown();
                }
            }
            _horrorUsing.Clear();
            _horrorSession = null;
            _awaitingLocation = false;
            ShamanPockets pockets;
            if (TryGetComponent(out pockets)) pockets.ServerClear();
            if (_spirit != null) _revealedSpirit.Value = _spirit.Id;
            SetLights(false);
            _context = null;
            _brain = null;
            _voting.Value = false;
            _possessedId = -1;
            ClearPossessedRpc();
            var next = _pack != null ? ShamanCaseChoice.NextCase(_pack.Cases, _caseIndex) : -1;
            // NextCase may return −1. The index is then kept at 0, while Choose(−1) leaves the
            // chosen id unchanged.
            _caseIndex = Mathf.Max(0, next);
            Choose(next);
        }

        /// <summary>
        /// Each action yields a position and scares participants near it. Lights-out instead scares
        /// each player inside the settlement circle at their own position.
        /// </summary>
        private void Perform(SpiritAction action)
        {
            Vector3? at = null;
            switch (action)
            {
                case SpiritAction.Creak:
                    at = LairPosition;
                    PlaySound(1, at.Value);
                    break;
                case SpiritAction.Whistle:
                    at = RandomParticipantPosition(LairPosition);
                    PlaySound(0, at.Value);
                    break;
                case SpiritAction.Nudge: at = MoveProp(false, false, false); break;
                case SpiritAction.Hide: at = MoveProp(false, true, false); break;
                case SpiritAction.ThrowLight: at = MoveProp(false, false, true); break;
                case SpiritAction.ThrowHeavy: at = MoveProp(true, false, true); break;
                case SpiritAction.LightsOut:
                    SetLights(true);
                    // Lights stay out for 6 s of case time; ServerTick turns them back on
                    // afterwards.
                    _lightsOutUntil = _elapsed + LightsOutSeconds;
                    PlaySound(0, LairPosition);
                    foreach (var id in _context.Participants)
                    {
                        IPlayerAvatar avatar;
                        if (_context.TryGetAvatar(id, out avatar) && InAal(avatar.Position)) Scare(avatar.Position);
                    }
                    break;
                case SpiritAction.PushPlayer: at = PushRandomPlayer(6f); break;
                case SpiritAction.SpoilRite:
                    SpoilRite();
                    at = _hearth != null ? _hearth.position : (Vector3?)null;
                    break;
            }
            if (at.HasValue) Scare(at.Value);
        }

        private void Scare(Vector3 position)
        {
            ShamanSanity sanity;
            if (TryGetComponent(out sanity)) sanity.ServerScare(position, _config.SanityScareRadius, _config.SanityScare, ParticipantPosition);
        }

        /// <summary>
        /// Null for players outside the settlement circle, so sanity drain and scares skip them.
        /// </summary>
        private Vector3? ParticipantPosition(int clientId)
        {
            IPlayerAvatar avatar;
            if (_context == null || !_context.TryGetAvatar(clientId, out avatar) || !InAal(avatar.Position)) return null;
            return avatar.Position;
        }

        /// <summary>
        /// Drains sanity for players inside the circle and collects hunted players, excluding the
        /// possessed one. Anger rises by HuntAngerPerMinute × hunted count × dt / 60. For example,
        /// 6 per minute with 2 hunted over 0.5 s adds 0.1. When the hunt timer runs out, one hunted
        /// player is targeted with a light throw or a push at even odds. It returns true when the
        /// raise forces a rampage.
        /// </summary>
        private bool TickSanity(float deltaTime)
        {
            ShamanSanity sanity;
            if (!TryGetComponent(out sanity)) return false;
            sanity.ServerDrain(deltaTime, _config.SanityDrainPerMinute, id => ParticipantPosition(id).HasValue);
            sanity.ServerHunted(_hunted);
            _hunted.Remove(_possessedId);
            // With nobody hunted, the hunt timer restarts in full.
            if (_hunted.Count == 0) { _huntTimer = _config.HuntInterval; return false; }
            if (_brain.Raise(_config.HuntAngerPerMinute * _hunted.Count * deltaTime / 60f)) return true;
            _huntTimer -= deltaTime;
            if (_huntTimer > 0 || QuietForTests) return false;
            _huntTimer = _config.HuntInterval;
            _huntTarget = _hunted[_random.Next(_hunted.Count)];
            Perform(_random.Next(2) == 0 ? SpiritAction.ThrowLight : SpiritAction.PushPlayer);
            _huntTarget = -1;
            return false;
        }

        /// <summary>
        /// Moves a random free prop. Hide teleports it 0.6 m above a random anchor. A throw at a
        /// player uses 9 m/s for light props or 6 m/s for heavy ones, plus 2 upward. Otherwise it
        /// hops 2.5 m/s sideways and 1.5 up. It always adds spin and counts the move for Mess
        /// evidence, then returns the prop's original position for the scare.
        /// </summary>
        private Vector3? MoveProp(bool heavy, bool hide, bool throwAtPlayer)
        {
            var prop = RandomFreeProp(heavy);
            if (prop == null) return null;
            var from = prop.transform.position;
            var body = prop.Body;
            if (hide && _anchors.Length > 0)
            {
                var to = _anchors[_random.Next(_anchors.Length)].position + Vector3.up * 0.6f;
                body.linearVelocity = Vector3.zero;
                body.position = to;
            }
            else
            {
                Vector3 target;
                if (throwAtPlayer && TryRandomParticipant(out target))
                {
                    var direction = (target + Vector3.up - body.position).normalized;
                    body.linearVelocity = direction * (heavy ? 6f : 9f) + Vector3.up * 2f;
                }
                else
                {
                    var flat = UnityEngine.Random.insideUnitCircle.normalized * 2.5f;
                    body.linearVelocity = new Vector3(flat.x, 1.5f, flat.y);
                }
            }
            body.angularVelocity = UnityEngine.Random.insideUnitSphere * 6f;
            CountMoved(prop);
            return from;
        }

        private void CountMoved(ShamanProp prop)
        {
            int count;
            _moved.TryGetValue(prop.Category, out count);
            _moved[prop.Category] = count + 1;
        }

        /// <summary>
        /// Weighted reservoir sampling over free props of the requested weight class inside the
        /// circle. Props of the spirit's mess category get two tickets. Each ticket replaces the
        /// choice with chance 1/seen. For example, prop A with 2 tickets and prop B with 1 gives A
        /// a 2/3 chance.
        /// </summary>
        private ShamanProp RandomFreeProp(bool heavy)
        {
            ShamanProp chosen = null;
            var seen = 0;
            foreach (var prop in _props)
            {
                if (prop == null || prop.IsTool || prop.IsHeavy != heavy || prop.IsHeld || !InAal(prop.transform.position)) continue;
                var weight = _spirit != null && (_spirit.MessCategory == prop.Category || _spirit.MessCategory == "any") ? 2 : 1;
                for (var i = 0; i < weight; i++)
                {
                    seen++;
                    if (_random.Next(seen) == 0) chosen = prop;
                }
            }
            return chosen;
        }

        /// <summary>
        /// Pushes a random eligible player horizontally away from the lair, straight forward when
        /// they stand on it. The impulse is strength × 11 sideways and × 3 up, so strength 6 gives
        /// 66 and 18.
        /// </summary>
        private Vector3? PushRandomPlayer(float strength)
        {
            IPlayerAvatar avatar;
            if (!TryRandomParticipantAvatar(out avatar)) return null;
            var receiver = ((Component)avatar).GetComponentInChildren<IImpactReceiver>();
            if (receiver == null) return null;
            var away = avatar.Position - LairPosition;
            away.y = 0;
            var direction = away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward;
            receiver.ReceiveImpact(direction * strength * 11f + Vector3.up * strength * 3f);
            PlaySound(4, avatar.Position);
            return avatar.Position;
        }

        /// <summary>
        /// Flings props near the hearth outward and resets rite progress. Clearing _offered lets
        /// re-placed offerings count again.
        /// </summary>
        private void SpoilRite()
        {
            if (_hearth == null) return;
            foreach (var prop in _props)
            {
                if (prop == null || prop.IsHeld || Horizontal(prop.transform.position - _hearth.position) > _hearthRadius) continue;
                var away = prop.transform.position - _hearth.position;
                away.y = 0;
                prop.Body.linearVelocity = (away.sqrMagnitude > 0.01f ? away.normalized : Vector3.right) * 4f + Vector3.up * 2.5f;
            }
            _tracker.ResetAll();
            _riteStep.Value = 0;
            _offered.Clear();
            Announce("shaman.toast.spoiled", 4);
        }

        /// <summary>
        /// Flings every free prop from the hearth, or from this object without one, and hits
        /// players inside the circle with an 80/30 impulse. It then ends the case as a rampage.
        /// </summary>
        private void Rampage()
        {
            var center = _hearth != null ? _hearth.position : transform.position;
            foreach (var prop in _props)
            {
                if (prop == null || prop.IsHeld) continue;
                var away = prop.transform.position - center;
                away.y = 0;
                prop.Body.linearVelocity = (away.sqrMagnitude > 0.01f ? away.normalized : UnityEngine.Random.onUnitSphere) * 5f + Vector3.up * 3.5f;
                prop.Body.angularVelocity = UnityEngine.Random.insideUnitSphere * 10f;
            }
            foreach (var id in _context.Participants)
            {
                IPlayerAvatar avatar;
                if (!_context.TryGetAvatar(id, out avatar) || !InAal(avatar.Position)) continue;
                var receiver = ((Component)avatar).GetComponentInChildren<IImpactReceiver>();
                var away = avatar.Position - center;
                away.y = 0;
                if (receiver != null)
                    receiver.ReceiveImpact((away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward) * 80f + Vector3.up * 30f);
            }
            End(OutcomeRampage, ActivityStopReason.Finished);
        }

        /// <summary>
        /// Reveals each unfound evidence type. Mess needs 2 or more moved props of the spirit's
        /// category. Presence evidence needs a participant within 3 m of its anchor. Tool evidence
        /// needs a revealing tool within 2.2 m. Afterwards, a disliked tool within 3.5 m of the
        /// lair angers the spirit at most once per 10 s.
        /// </summary>
        private void CheckEvidence()
        {
            foreach (var pair in _setup.EvidenceAnchors)
            {
                if (IsFound(pair.Key)) continue;
                // The anchor index is clamped so a setup value past the array picks the last
                // anchor.
                var anchor = _anchors[Mathf.Clamp(pair.Value, 0, _anchors.Length - 1)].position;
                var revealed = pair.Key == ShamanEvidence.Mess ? MessCount() >= 2
                    : ShamanEvidenceRules.RevealedByPresence(pair.Key) ? AnyParticipantWithin(anchor, ColdRadius)
                    : AnyToolWithin(pair.Key, anchor);
                if (!revealed) continue;
                _found.Add(new ShamanEvidenceMark { Evidence = (byte)pair.Key, Anchor = (byte)pair.Value });
                Announce("shaman.toast.evidence_" + ShamanIds.NameOf(pair.Key), 5);
                UnityEngine.Debug.Log("[Activity] " + string.Format("{0}: найдена улика {1}.", Id, pair.Key));
            }
            if (string.IsNullOrEmpty(_spirit.Dislikes) || _elapsed < _dislikeUntil) return;
            foreach (var prop in _props)
            {
                if (prop != null && prop.ToolId == _spirit.Dislikes && Vector3.Distance(prop.transform.position, LairPosition) <= DislikeRadius)
                {
                    _dislikeUntil = _elapsed + DislikeCooldown;
                    Apply(SpiritEvent.DislikedTool);
                    Announce("shaman.toast.disliked", 6);
                    return;
                }
            }
        }

        /// <summary>
        /// With category "any", the moves of all categories are summed; a null category counts as
        /// empty.
        /// </summary>
        private int MessCount()
        {
            if (_spirit.MessCategory == "any")
            {
                var total = 0;
                foreach (var pair in _moved) total += pair.Value;
                return total;
            }
            int count;
            return _moved.TryGetValue(_spirit.MessCategory ?? string.Empty, out count) ? count : 0;
        }

        private bool IsFound(ShamanEvidence evidence)
        {
            foreach (var mark in _found)
                if (mark.Evidence == (byte)evidence) return true;
            return false;
        }

        private bool AnyToolWithin(ShamanEvidence evidence, Vector3 anchor)
        {
            foreach (var prop in _props)
                if (prop != null && prop.IsTool && ShamanEvidenceRules.Reveals(evidence, prop.ToolId) && Vector3.Distance(prop.transform.position, anchor) <= RevealRadius) return true;
            return false;
        }

        public void RequestStrike(string tool) { ServerStrikeRpc(tool); }
        public void RequestSilence() { ServerSilenceRpc(); }
        public void RequestDriveAway() { ServerDriveAwayRpc(); }

        /// <summary>
        /// Counts as at the location within the location radius plus a 25 m margin.
        /// </summary>
        public bool AtLocation(Vector3 position)
        {
            return _location != null && _location.Center != null && Vector3.Distance(position, _location.Center.position) < _location.Radius + 25f;
        }

        /// <summary>
        /// Ends the case when every participant with an avatar is inside the van. This is refused
        /// during a hunt. Only a sealed horror case counts as solved; everything else, including
        /// classic cases, counts as leaving.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void ServerDriveAwayRpc(NetworkConnection caller = null)
        {
            if (_context == null || _location == null || _outcome.Value != OutcomeNone || _voting.Value || caller == null ||
                !_context.Participants.Contains(caller.ClientId)) return;
            if (HorrorActive && HorrorThreatState == HorrorThreat.Hunting) { TargetToastRpc(caller, "shaman.horror.busy"); return; }
            foreach (var id in _context.Participants)
            {
                IPlayerAvatar avatar;
                if (_context.TryGetAvatar(id, out avatar) && !_location.InVan(avatar.Position))
                {
                    TargetToastRpc(caller, "shaman.toast.not_all_in_van");
                    return;
                }
            }
            ObserversToastRpc("shaman.toast.drive_away");
            End(HorrorActive && HorrorSealed ? OutcomeSolved : OutcomeLeft, ActivityStopReason.Finished);
        }

        public void RequestNextCase() { ServerNextCaseRpc(); }
        public void RequestNextLocation() { ServerNextLocationRpc(); }

        public bool CanChangeCase => IsNetworkSpawned && _context == null;

        /// <summary>
        /// Classic mode only. The tool must be a sound tool near the hearth (radius + 1.5 m). The
        /// strike first counts as noise, which may end the case, and then as a rite step.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void ServerStrikeRpc(string tool, NetworkConnection caller = null)
        {
            if (HorrorActive || !IsCaseRunning || _tracker == null || Array.IndexOf(ShamanIds.SoundTools, tool) < 0) return;
            if (!ToolNearHearth(tool)) { TargetToastRpc(caller, "shaman.toast.bring_" + tool); return; }
            PlaySound(tool == "drum" ? (byte)3 : (byte)2, _hearth.position);
            Apply(SpiritEvent.Noise);
            if (Ended) return;
            Handle(_tracker.Perform(RiteAction.Strike(tool)), false);
        }

        /// <summary>
        /// Starts one timed silence at a time and records every participant's position. Movement is
        /// checked in TrackSilence.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void ServerSilenceRpc()
        {
            if (HorrorActive || _context == null || _tracker == null || _outcome.Value != OutcomeNone || _silenceLeft >= 0) return;
            _silenceLeft = SilenceSeconds();
            _silenceStart.Clear();
            foreach (var id in _context.Participants)
            {
                IPlayerAvatar avatar;
                if (_context.TryGetAvatar(id, out avatar)) _silenceStart[id] = avatar.Position;
            }
            Announce("shaman.toast.silence_start", 2);
        }

        /// <summary>
        /// Only the host's local client may change cases, and only between cases.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void ServerNextCaseRpc(NetworkConnection caller = null)
        {
            if (caller == null || !caller.IsLocalClient || _context != null) return;
            var pack = _pack ?? LoadPack(new List<string>());
            if (pack == null || pack.Cases.Count == 0) return;
            _pack = pack;
            Choose(ShamanCaseChoice.NextCase(pack.Cases, _caseIndex));
        }

        [ServerRpc(RequireOwnership = false)]
        private void ServerNextLocationRpc(NetworkConnection caller = null)
        {
            if (caller == null || !caller.IsLocalClient || _context != null) return;
            var pack = _pack ?? LoadPack(new List<string>());
            if (pack == null || pack.Cases.Count == 0) return;
            _pack = pack;
            Choose(ShamanCaseChoice.NextLocation(pack.Cases, _caseIndex, IsLocationAvailable));
        }

        /// <summary>
        /// Uses the seconds of the next rite step if it is a silence, otherwise 5 s.
        /// </summary>
        private float SilenceSeconds()
        {
            var rite = _spirit.Rite;
            var done = _tracker.CompletedSteps;
            if (done >= rite.Count || rite[done].Step != "silence") return 5f;
            return rite[done].Seconds;
        }

        /// <summary>
        /// Any participant drifting more than 0.5 m horizontally breaks the silence as noise plus a
        /// wrong step. Otherwise the countdown ends with a silence rite action.
        /// </summary>
        private void TrackSilence(float deltaTime)
        {
            if (_silenceLeft < 0) return;
            foreach (var pair in _silenceStart)
            {
                IPlayerAvatar avatar;
                if (_context.TryGetAvatar(pair.Key, out avatar) && Horizontal(avatar.Position - pair.Value) > SilenceMoveLimit)
                {
                    _silenceLeft = -1f;
                    Apply(SpiritEvent.Noise);
                    Handle(RiteResult.Wrong, false, "shaman.toast.silence_broken");
                    return;
                }
            }
            _silenceLeft -= deltaTime;
            if (_silenceLeft <= 0)
            {
                _silenceLeft = -1f;
                Handle(_tracker.Perform(RiteAction.Silence()), false);
            }
        }

        /// <summary>
        /// Counts circles of the incense around the hearth within a 0.6 to 3.2 m ring. Leaving the
        /// ring resets the count. Signed angle steps add up through DeltaAngle, so samples at 170°
        /// then −170° add 20°, not −340°. A full 360° in either direction performs the incense
        /// action.
        /// </summary>
        private void TrackIncense()
        {
            var incense = FindTool("incense");
            if (incense == null || _hearth == null) return;
            var offset = incense.transform.position - _hearth.position;
            var distance = Horizontal(offset);
            if (distance < IncenseInner || distance > IncenseOuter)
            {
                _incenseAngle = 0;
                _incensePrevious = float.NaN;
                return;
            }
            var angle = Mathf.Atan2(offset.z, offset.x) * Mathf.Rad2Deg;
            if (!float.IsNaN(_incensePrevious)) _incenseAngle += Mathf.DeltaAngle(_incensePrevious, angle);
            _incensePrevious = angle;
            if (Mathf.Abs(_incenseAngle) >= 360f)
            {
                _incenseAngle = 0;
                Handle(_tracker.Perform(RiteAction.Incense()), false);
            }
        }

        /// <summary>
        /// A non-tool item resting within the hearth radius, not held and slower than 0.4 m/s
        /// counts once as an offering. It must leave to count again.
        /// </summary>
        private void CheckOfferings()
        {
            if (_hearth == null) return;
            foreach (var prop in _props)
            {
                if (prop == null || prop.IsTool || string.IsNullOrEmpty(prop.ItemId)) continue;
                var resting = Horizontal(prop.transform.position - _hearth.position) <= _hearthRadius && !prop.IsHeld &&
                    prop.Body.linearVelocity.magnitude < OfferingRestSpeed;
                if (!resting) _offered.Remove(prop);
                else if (_offered.Add(prop))
                {
                    Handle(_tracker.Perform(RiteAction.Offering(prop.ItemId)), true);
                    if (Ended) return;
                }
            }
        }

        /// <summary>
        /// Publishes rite progress and reacts to the tracker result. Each anger event may trigger a
        /// rampage, so Ended is checked before any announcement.
        /// </summary>
        private void Handle(RiteResult result, bool offering, string wrongToast = "shaman.toast.wrong")
        {
            if (Ended || _tracker == null) return;
            _riteStep.Value = (byte)_tracker.CompletedSteps;
            switch (result)
            {
                case RiteResult.Correct:
                    Apply(offering ? SpiritEvent.CorrectOffering : SpiritEvent.CorrectStep);
                    if (Ended) return;
                    Announce("shaman.toast.correct", 5);
                    return;
                case RiteResult.Wrong:
                    Apply(SpiritEvent.WrongStep);
                    if (Ended) return;
                    Announce(wrongToast, 6);
                    PushRandomPlayer(3f);
                    return;
                case RiteResult.WrongRite:
                    Apply(SpiritEvent.WrongRite);
                    if (Ended) return;
                    Announce("shaman.toast.wrong_rite", 4);
                    return;
                case RiteResult.Completed:
                    Announce("shaman.toast.solved", 5);
                    End(OutcomeSolved, ActivityStopReason.Finished);
                    return;
            }
        }

        private void Apply(SpiritEvent spiritEvent)
        {
            if (_brain != null && _brain.Apply(spiritEvent)) Rampage();
        }

        /// <summary>
        /// Runs once per case. The score is the horror result score in horror mode; in classic mode
        /// it is 100 + round(100 − anger) when solved (anger 37.4 gives 163), else 0. If the
        /// possessed player is still present, a 20 s vote opens and finishing waits for it.
        /// </summary>
        private void End(byte outcome, ActivityStopReason reason)
        {
            if (_outcome.Value != OutcomeNone || _context == null) return;
            _outcome.Value = outcome;
            _anger.Value = _brain != null ? _brain.Anger : _anger.Value;
            var score = HorrorActive ? HorrorResultText.Score(HorrorSummaryNow)
                : outcome == OutcomeSolved ? 100f + Mathf.Round(100f - _brain.Anger) : 0f;
            foreach (var id in _context.Participants) _context.Scores.Set(id, score);
            UnityEngine.Debug.Log("[Activity] " + string.Format("{0}: итог — {1}, злость {2:0}, {3:0} с.", Id, outcome, _brain?.Anger, _elapsed));
            if (_possessedId >= 0 && _context.Participants.Contains(_possessedId))
            {
                _pendingReason = reason;
                _voteLeft.Value = VoteSeconds;
                _voting.Value = true;
                ObserversToastRpc("shaman.toast.vote");
                return;
            }
            _context.Finish(reason);
        }

        public void RequestPlantFake() { ServerPlantFakeRpc(); }
        public void RequestVote(int suspectClientId) { ServerVoteRpc(suspectClientId); }

        /// <summary>
        /// The possessed player may plant one fake mark, choosing an evidence type the spirit lacks
        /// and nobody has found, at a random anchor. It is announced like real evidence.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void ServerPlantFakeRpc(NetworkConnection caller = null)
        {
            if (caller == null || caller.ClientId != _possessedId || _fakePlanted || _outcome.Value != OutcomeNone || _spirit == null) return;
            var options = new List<ShamanEvidence>();
            foreach (var name in ShamanIds.AllEvidence)
            {
                ShamanEvidence evidence;
                if (ShamanIds.TryParseEvidence(name, out evidence) && !_spirit.Evidence.Contains(name) && !IsFound(evidence)) options.Add(evidence);
            }
            if (options.Count == 0) return;
            var fake = options[_random.Next(options.Count)];
            _fakePlanted = true;
            _fakeEvidence.Value = (byte)fake;
            _found.Add(new ShamanEvidenceMark { Evidence = (byte)fake, Anchor = (byte)_random.Next(_anchors.Length) });
            Announce("shaman.toast.evidence_" + ShamanIds.NameOf(fake), 5);
            UnityEngine.Debug.Log("[Activity] " + string.Format("{0}: одержимый подкинул ложную улику {1}.", Id, fake));
        }

        /// <summary>
        /// Participants vote for another participant, never themselves. The vote ends early once
        /// PossessedVote reports that everyone has voted.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void ServerVoteRpc(int suspect, NetworkConnection caller = null)
        {
            if (caller == null || !_voting.Value || _context == null || !_context.Participants.Contains(caller.ClientId) ||
                !_context.Participants.Contains(suspect) || suspect == caller.ClientId) return;
            _votes[caller.ClientId] = suspect;
            if (PossessedVote.AllVoted(_votes, _context.Participants, _possessedId)) FinishVote();
        }

        private void TickVote(float deltaTime)
        {
            var left = Mathf.Max(0f, _voteLeft.Value - deltaTime);
            _voteLeft.Value = left;
            if (left <= 0) FinishVote();
        }

        /// <summary>
        /// Players with a bonus get the classic score recomputed plus the bonus; others keep their
        /// End score. The possessed player is revealed and the finish reason saved by End is used.
        /// </summary>
        private void FinishVote()
        {
            if (!_voting.Value || _context == null) return;
            var guessed = PossessedVote.Guessed(_votes, _possessedId);
            foreach (var id in _context.Participants)
            {
                var bonus = PossessedVote.BonusFor(id, _possessedId, guessed);
                if (bonus > 0)
                    _context.Scores.Set(id, (_outcome.Value == OutcomeSolved ? 100f + Mathf.Round(100f - _brain.Anger) : 0f) + bonus);
            }
            _voting.Value = false;
            _possessedReveal.Value = _possessedId;
            _voteResult.Value = guessed ? (byte)1 : (byte)2;
            UnityEngine.Debug.Log("[Activity] " + string.Format("{0}: одержимым был #{1}, {2}.", Id, _possessedId, guessed ? "угадали" : "не угадали"));
            _context.Finish(_pendingReason);
        }

        [ObserversRpc]
        private void ClearPossessedRpc()
        {
            _localPossessed = false;
        }

        [TargetRpc]
        private void TargetPossessedRpc(NetworkConnection connection, bool possessed)
        {
            _localPossessed = possessed;
            if (possessed) Toast?.Invoke("shaman.toast.you_possessed");
        }

        /// <summary>
        /// Looks the location up again only when the id differs, then points the location back at
        /// this activity.
        /// </summary>
        private bool BindLocation(string locationId)
        {
            if (_location == null || _location.LocationId != locationId) UseLocation(ShamanLocation.Find(locationId));
            if (_location == null) return false;
            _location.Game = this;
            return true;
        }

        /// <summary>
        /// A null location falls back to empty arrays and default radii of 1.6 m (hearth) and 20 m
        /// (settlement circle).
        /// </summary>
        private void UseLocation(ShamanLocation location)
        {
            _location = location;
            _anchors = location != null ? location.Anchors : new Transform[0];
            _hearth = location != null ? location.Hearth : null;
            _hearthRadius = location != null ? location.HearthRadius : 1.6f;
            _aalCenter = location != null ? location.Center : null;
            _aalRadius = location != null ? location.Radius : 20f;
            _lights = location != null ? location.Lights : new Light[0];
            _props = location != null ? location.Props : new ShamanProp[0];
        }

        /// <summary>
        /// The lair anchor with its index clamped, or this object's position without a setup or
        /// anchors.
        /// </summary>
        private Vector3 LairPosition =>
            _setup == null || _anchors.Length == 0 ? transform.position : _anchors[Mathf.Clamp(_setup.LairAnchor, 0, _anchors.Length - 1)].position;

        private ShamanProp FindTool(string tool)
        {
            foreach (var prop in _props)
                if (prop != null && prop.ToolId == tool) return prop;
            return null;
        }

        private bool ToolNearHearth(string tool)
        {
            var prop = FindTool(tool);
            return prop != null && _hearth != null && Horizontal(prop.transform.position - _hearth.position) <= _hearthRadius + 1.5f;
        }

        /// <summary>
        /// Without a settlement center, every position counts as inside.
        /// </summary>
        private bool InAal(Vector3 position)
        {
            return _aalCenter == null || Horizontal(position - _aalCenter.position) <= _aalRadius;
        }

        private bool AnyParticipantWithin(Vector3 point, float radius)
        {
            foreach (var id in _context.Participants)
            {
                IPlayerAvatar avatar;
                if (_context.TryGetAvatar(id, out avatar) && Vector3.Distance(avatar.Position, point) <= radius) return true;
            }
            return false;
        }

        /// <summary>
        /// Prefers the forced hunt target, otherwise with a 2/3 chance a random hunted player.
        /// Failing that, it scans all participants from a random start, wrapping around. The
        /// possessed player and players outside the circle are skipped.
        /// </summary>
        private bool TryRandomParticipantAvatar(out IPlayerAvatar avatar)
        {
            avatar = null;
            var count = _context.Participants.Count;
            if (count == 0) return false;
            var preferred = _huntTarget >= 0 ? _huntTarget
                : _hunted.Count > 0 && _random.Next(3) > 0 ? _hunted[_random.Next(_hunted.Count)] : -1;
            if (preferred >= 0 && preferred != _possessedId && _context.TryGetAvatar(preferred, out avatar) && InAal(avatar.Position)) return true;
            var start = _random.Next(count);
            for (var i = 0; i < count; i++)
            {
                var id = _context.Participants[(start + i) % count];
                if (id != _possessedId && _context.TryGetAvatar(id, out avatar) && InAal(avatar.Position)) return true;
            }
            return false;
        }

        private bool TryRandomParticipant(out Vector3 position)
        {
            IPlayerAvatar avatar;
            var found = TryRandomParticipantAvatar(out avatar);
            position = found ? avatar.Position : Vector3.zero;
            return found;
        }

        private Vector3 RandomParticipantPosition(Vector3 fallback)
        {
            Vector3 position;
            return TryRandomParticipant(out position) ? position : fallback;
        }

        private static float Horizontal(Vector3 offset)
        {
            return new Vector2(offset.x, offset.z).magnitude;
        }

        /// <summary>
        /// Writes only on change, so the SyncVar is not marked dirty every call.
        /// </summary>
        private void SetLights(bool off)
        {
            if (_lightsOut.Value != off) _lightsOut.Value = off;
        }

        /// <summary>
        /// Tries the configured pack id, then the first registered pack of the shamans type. Any
        /// parse or validation failure returns null with errors collected.
        /// </summary>
        private ShamanPack LoadPack(List<string> errors)
        {
            var registry = ContentRegistry.GetOrCreate();
            ContentPack content;
            if (!registry.TryGet(_packId, out content))
            {
                var packs = registry.GetByType(ActivityId);
                if (packs.Count == 0)
                {
                    errors.Add("нет пака типа shamans");
                    return null;
                }
                content = packs[0];
            }
            var pack = ShamanPackParser.Load(content, errors);
            if (pack == null || !ShamanPackValidator.Validate(pack, errors)) return null;
            return pack;
        }

        /// <summary>
        /// Toast to everyone plus a sound at the hearth, or at this object without one.
        /// </summary>
        private void Announce(string key, byte sound)
        {
            ObserversToastRpc(key);
            PlaySound(sound, _hearth != null ? _hearth.position : transform.position);
        }

        private void PlaySound(byte sound, Vector3 position)
        {
            ObserversSoundRpc(sound, position);
        }

        [ObserversRpc]
        private void ObserversToastRpc(string key)
        {
            Toast?.Invoke(key);
        }

        [TargetRpc]
        private void TargetToastRpc(NetworkConnection connection, string key)
        {
            Toast?.Invoke(key);
        }

        /// <summary>
        /// Plays at the settings effects volume, or full volume when no settings exist.
        /// </summary>
        [ObserversRpc]
        private void ObserversSoundRpc(byte sound, Vector3 position)
        {
            var volume = SettingsService.CurrentOrNull()?.EffectsVolume ?? 1f;
            AudioSource.PlayClipAtPoint(ShamanSounds.Get(sound), position, volume);
        }

        /// <summary>
        /// Non-positional cue at the camera at 80% volume, only for clients with spectral visuals
        /// active.
        /// </summary>
        [ObserversRpc]
        private void ObserversUiSoundRpc(byte sound)
        {
            if (!SpectralVisible || Camera.main == null) return;
            var volume = SettingsService.CurrentOrNull()?.EffectsVolume ?? 1f;
            AudioSource.PlayClipAtPoint(ShamanSounds.Get(sound), Camera.main.transform.position, volume * 0.8f);
        }

        public override void Awake()
        {
            _networkObject = GetComponent<NetworkObject>();
            if (_config == null) UnityEngine.Debug.LogError("[Activity] " + name + ": у «Шаманов» не задан ShamanConfig.", this);
        }

        /// <summary>
        /// Runs on every spawned instance. It binds the location of the case to display: the server
        /// uses its next case when idle and the current case while running, clients use the synced
        /// case. Lights are enabled exactly when lights-out is off, and markers and horror visuals
        /// update each frame.
        /// </summary>
        private void Update()
        {
            if (!IsNetworkSpawned)
            {
                return;
            }
            var shown = IsServerInitialized ? (_context == null ? ServerNextCase : _case ?? ServerNextCase) : CurrentCase;
            BindLocation(LocationOf(shown));
            for (var i = 0; i < _lights.Length; i++)
            {
                var light = _lights[i];
                if (light != null && light.enabled == _lightsOut.Value) light.enabled = !_lightsOut.Value;
            }
            UpdateMarkers();
            UpdateHorrorVisual();
        }

        /// <summary>
        /// Adds markers for new _found entries. A shrunk list destroys and rebuilds them all. Mess
        /// marks and out-of-range anchors get no marker but are still counted as processed.
        /// </summary>
        private void UpdateMarkers()
        {
            if (_found.Count == _shownMarks) return;
            if (_found.Count < _shownMarks)
            {
                foreach (var old in _markers) Destroy(old);
                _markers.Clear();
                _shownMarks = 0;
            }
            for (var i = _shownMarks; i < _found.Count; i++)
            {
                var mark = _found[i];
                if (mark.Anchor < _anchors.Length && mark.Evidence != (byte)ShamanEvidence.Mess) _markers.Add(CreateMarker((ShamanEvidence)mark.Evidence, _anchors[mark.Anchor].position));
            }
            _shownMarks = _found.Count;
        }

        /// <summary>
        /// Uses catalog evidence visuals when available. Otherwise it makes a collider-free
        /// primitive shaped and scaled by evidence type: footprints lie flat 0.02 m up, others
        /// float 1 m up.
        /// </summary>
        private UnityEngine.GameObject CreateMarker(ShamanEvidence evidence, UnityEngine.Vector3 position)
        {
            if (_spectralCatalog != null) return CreateSpectralEvidence(evidence, position);
            var marker = UnityEngine.GameObject.CreatePrimitive(
                evidence == ShamanEvidence.Smoke ? UnityEngine.PrimitiveType.Cylinder
                : evidence == ShamanEvidence.Reflection ? UnityEngine.PrimitiveType.Capsule
                : evidence == ShamanEvidence.Footprints ? UnityEngine.PrimitiveType.Cube : UnityEngine.PrimitiveType.Sphere);
            marker.name = "Evidence_" + evidence;
            UnityEngine.Object.Destroy(marker.GetComponent<UnityEngine.Collider>());
            marker.transform.position = position + UnityEngine.Vector3.up * (evidence == ShamanEvidence.Footprints ? 0.02f : 1f);
            marker.transform.localScale = evidence == ShamanEvidence.Smoke ? new UnityEngine.Vector3(0.15f, 1.2f, 0.15f)
                : evidence == ShamanEvidence.Footprints ? new UnityEngine.Vector3(0.8f, 0.02f, 1.6f)
                : evidence == ShamanEvidence.Reflection ? new UnityEngine.Vector3(0.6f, 0.9f, 0.6f) : UnityEngine.Vector3.one * 0.7f;
            var index = (int)evidence;
            if (index < _markerMaterials.Length && _markerMaterials[index] != null)
                marker.GetComponent<UnityEngine.Renderer>().sharedMaterial = _markerMaterials[index];
            return marker;
        }

        /// <summary>
        /// Tears down everything this client created: effect loops, the lighting override, the
        /// spirit model, breathing audio and evidence markers.
        /// </summary>
        private void OnDestroy()
        {
            StopSpectralLoops();
            RestoreHorrorLighting();
            if (_horrorVisual != null) Destroy(_horrorVisual);
            if (_horrorAudio != null) Destroy(_horrorAudio.gameObject);
            foreach (var marker in _markers) if (marker != null) UnityEngine.Object.Destroy(marker);
        }
    }
}
