/*
 * Runs a server-side excavation round in which finds are hidden under mound cells and dug out with
 * a brush or a shovel. ServerStart resets the synced stroke counts, returns every find to its
 * stash point, and buries a random subset, with each burial paired to a different find. Client
 * requests arrive as server RPCs that check participation, reach and cooldown, then raise the
 * cell's stroke count. Reveal then opens any burial whose layer is cleared, lifts its find above
 * the cell and may break it. Each change to the synced stroke list resizes the cell on every peer.
 * ServerTick scores finds that are in the museum and ends the round once every burial is in the
 * museum or broken.
 */
using System.Collections.Generic;
using System.Linq;
using MineRex.Core;
using MineRex.Interaction;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

namespace MineRex.Activities.Excavation
{
    /// <summary>
    /// Раскопки: под ячейками кургана спрятаны находки. Кистью (E) слой за слоем снимают грунт —
    /// ячейка постепенно уходит вниз, и находка вскрывается целой. Лопата снимает слой сразу,
    /// но находка ломается с заметным шансом. Очки — за находки, донесённые в музей.
    /// </summary>
    public sealed class ExcavationActivity : NetworkBehaviour, IActivity
    {
        public const string ActivityId = "excavation";

        // Лопата копает одну ячейку не чаще раза в столько секунд.
        private const float ShovelCooldown = 0.4f;

        // Лопата копает, только если она не дальше стольких метров от ячейки.
        private const float ShovelReach = 2.5f;

        [SerializeField] private ExcavationConfig _config;
        [SerializeField] private ExcavationCell[] _cells = System.Array.Empty<ExcavationCell>();

        [Tooltip("Все находки (пул): за раунд закапываются FindsPerRound случайных")]
        [SerializeField] private NetworkedPhysicsProp[] _finds = System.Array.Empty<NetworkedPhysicsProp>();

        [Tooltip("Где находки ждут под землёй (по номеру находки)")]
        [SerializeField] private Transform[] _stash = System.Array.Empty<Transform>();

        [Tooltip("Музей — стол-триггер")]
        [SerializeField] private BoxCollider _museum;

        /// <summary>
        /// One stroke count per cell, indexed like _cells. It is filled by OnStartServer, and
        /// CanDig indexes it after checking only _cells.Length, so both must have the same length.
        /// </summary>
        public readonly SyncList<byte> _strokes = new();

        public readonly SyncVar<int> _inMuseum = new();
        public readonly SyncVar<int> _broken = new();
        public readonly SyncVar<int> _revealed = new();
        public readonly SyncVar<int> _buried = new();

        /// <summary>
        /// Parallel lists with one entry per burial at the same index: where the find lies, which
        /// index into _finds it uses, and whether it has been opened.
        /// </summary>
        private readonly List<ExcavationRules.Burial> _burials = new();
        private readonly List<int> _burialFind = new();
        private readonly List<bool> _burialOpen = new();
        /// <summary>
        /// Maps a cell index to the Time.time at which the shovel may dig that cell again. The
        /// cooldown is per cell, not per player.
        /// </summary>
        private readonly Dictionary<int, float> _shovelReady = new();

        private ActivityContext _context;
        private ActivityRunner _runner;

        public string Id => ActivityId;
        public int InMuseum => _inMuseum.Value;
        public int Broken => _broken.Value;
        public int Revealed => _revealed.Value;
        public int Buried => _buried.Value;
        public ExcavationConfig Config => _config;
        public IReadOnlyList<ExcavationCell> Cells => _cells;
        internal IReadOnlyList<ExcavationRules.Burial> Burials => _burials;
        internal bool? ForceShovelBreakForTests { get; set; }
        public IReadOnlyList<NetworkedPhysicsProp> Finds => _finds;
        public BoxCollider Museum => _museum;

        private FishNet.Object.NetworkObject _networkObject;

        public bool IsNetworkSpawned => _networkObject != null && _networkObject.IsSpawned;

        public int StrokesOf(int cell)
        {
            // Out-of-range cells, and cells before the synced list arrives on a client, count as
            // zero strokes, which gives full height.
            if (cell < 0 || cell >= _strokes.Count)
            {
                return 0;
            }

            return _strokes[cell];
        }

        /// <summary>Находка вскрыта (SyncVar): клиенты показывают её в уведомлении.</summary>
        public event System.Action<string, bool> FindRevealed;

        public override void Awake()
        {
            _networkObject = GetComponent<FishNet.Object.NetworkObject>();
            _runner = GetComponent<ActivityRunner>();
            // Subscribes before any sync data arrives, so every change applied from the network
            // resizes its cell.
            _strokes.OnChange += OnStrokesChanged;

            for (var i = 0; i < _cells.Length; i++)
            {
                // Gives each cell its index, which it later sends back in brush requests.
                _cells[i].Bind(this, i);
            }

            if (_config == null || _cells.Length == 0 || _museum == null)
            {
                Debug.LogError($"[Activity] {name}: у раскопок не заданы конфиг, ячейки или музей.", this);
            }
        }

        private void OnDestroy() => _strokes.OnChange -= OnStrokesChanged;

        public override void OnStartServer()
        {
            base.OnStartServer();
            // One zero per cell. ServerStart only overwrites existing entries, so this must run
            // first.
            _strokes.Clear();
            for (var i = 0; i < _cells.Length; i++)
            {
                _strokes.Add(0);
            }
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            // A late-joining client resizes every cell to match the stroke counts it has just
            // received.
            for (var i = 0; i < _cells.Length; i++)
            {
                ApplyCell(i);
            }
        }

        public void ServerStart(ActivityContext context)
        {
            _context = context;

            for (var i = 0; i < _strokes.Count; i++)
            {
                _strokes[i] = 0;
            }

            // Все находки пула возвращаются в свои точки ожидания под землёй.
            for (var i = 0; i < _finds.Length; i++)
            {
                // With fewer stash points than finds, points are reused by modulo. For example,
                // with 8 finds and 3 points, find 5 goes to point 2.
                var spot = _stash[i % _stash.Length];
                _finds[i].ServerRestore(spot.position, spot.rotation);
            }

            // Раунд зарывает FindsPerRound случайных из пула; остальные остаются в точках ожидания.
            var seed = Random.Range(1, int.MaxValue);
            _burials.Clear();
            // The burial count is capped by the pool size: FindsPerRound 6 with 4 finds buries at
            // most 4.
            _burials.AddRange(ExcavationRules.Bury(seed, _cells.Length, Mathf.Min(_config.FindsPerRound, _finds.Length), _config.Layers));

            var rolledFinds = new List<int>();
            for (var i = 0; i < _finds.Length; i++)
            {
                rolledFinds.Add(i);
            }
            // The pairing RNG is seeded from the same round seed mixed with a fixed constant, so
            // the burial layout and the find picks both follow from one seed.
            var rng = new System.Random(seed ^ 0x5BD1E995);
            _burialFind.Clear();
            _burialOpen.Clear();
            foreach (var _ in _burials)
            {
                // Draws without replacement, so no find is used by two burials.
                var pick = rng.Next(rolledFinds.Count);
                _burialFind.Add(rolledFinds[pick]);
                rolledFinds.RemoveAt(pick);
                _burialOpen.Add(false);
            }

            _buried.Value = _burials.Count;
            _revealed.Value = 0;
            _inMuseum.Value = 0;
            _broken.Value = 0;
            // Clearing the cooldowns lets the shovel dig every cell immediately in a new round.
            _shovelReady.Clear();
        }

        public void ServerTick(float deltaTime)
        {
            // ServerStop clears _context, so ticks after the round ends do nothing.
            if (_context == null)
            {
                return;
            }

            var inMuseum = 0;
            var broken = 0;
            var points = 0f;
            var museumBounds = _museum.bounds;

            // Counts are rebuilt from scratch every tick, so a find carried back out of the museum
            // drops out of the score again. Unopened finds never count.
            for (var i = 0; i < _burials.Count; i++)
            {
                if (!_burialOpen[i])
                {
                    continue;
                }

                var find = _finds[_burialFind[i]];
                if (find.IsBrokenNetworked)
                {
                    broken++;
                }
                else if (museumBounds.Contains(find.transform.position))
                {
                    inMuseum++;
                    // A find without ExcavationFind still counts as delivered but adds 0 points.
                    find.TryGetComponent<ExcavationFind>(out var meta);
                    points += meta != null ? meta.Points : 0f;
                }
            }

            _inMuseum.Value = inMuseum;
            _broken.Value = broken;

            foreach (var clientId in _context.Participants)
            {
                // Every participant gets the same total, so the score is shared by the team.
                _context.Scores.Set(clientId, points);
            }

            // The round ends when each burial is either delivered or broken. A round with no
            // burials never ends here.
            if (_burials.Count > 0 && inMuseum + broken >= _burials.Count)
            {
                Debug.Log($"[Activity] {Id}: в музее {inMuseum}, разбито {broken}, очки {points}.");
                _context.Finish(ActivityStopReason.Finished);
            }
        }

        public void ServerParticipantLeft(int clientId)
        {
        }

        public void ServerStop(ActivityStopReason reason) => _context = null;

        // --- Действия ---

        public bool CanBrush(int cell) =>
            IsNetworkSpawned
            && _runner != null
            && _runner.IsLocalParticipant
            && _runner.State == ActivityState.Running
            && StrokesOf(cell) < _config.MaxStrokes;

        public void RequestBrush(int cell) => ServerBrushRpc(cell);

        public void RequestShovel(int cell, FishNet.Object.NetworkObject shovel) => ServerShovelRpc(cell, shovel);

        [ServerRpc(RequireOwnership = false)]
        private void ServerBrushRpc(int cell, NetworkConnection caller = null)
        {
            // RequireOwnership = false lets any client call this, so the server checks that the
            // caller is a participant with an avatar. Reach is measured on the ground plane only:
            // an offset of (3, 5, 4) counts as 5 m.
            if (!CanDig(cell) || caller == null || !_context.Participants.Contains(caller.ClientId)
                || caller.FirstObject == null || !caller.FirstObject.TryGetComponent<MineRex.Networking.IPlayerAvatar>(out var avatar)
                || Flat(avatar.Position - _cells[cell].transform.position) > _config.Reach)
            {
                return;
            }

            _strokes[cell] += 1;
            Reveal(cell, true);
        }

        [ServerRpc(RequireOwnership = false)]
        private void ServerShovelRpc(int cell, FishNet.Object.NetworkObject shovel, NetworkConnection caller = null)
        {
            // The shovel is checked twice. The player must be within Reach of the shovel on the
            // ground plane, and the shovel must be within 2.5 m of the cell in 3D. A dig at 10.0 s
            // blocks that cell until 10.4 s.
            if (!CanDig(cell) || shovel == null || caller == null || !_context.Participants.Contains(caller.ClientId)
                || caller.FirstObject == null || !caller.FirstObject.TryGetComponent<MineRex.Networking.IPlayerAvatar>(out var avatar)
                || Flat(avatar.Position - shovel.transform.position) > _config.Reach
                || Vector3.Distance(shovel.transform.position, _cells[cell].transform.position) > ShovelReach
                || (_shovelReady.TryGetValue(cell, out var readyAt) && Time.time < readyAt))
            {
                return;
            }

            _shovelReady[cell] = Time.time + ShovelCooldown;
            // Лопата — второпях: сразу вниз на слой, но находка может разбиться.
            _strokes[cell] = (byte)ExcavationRules.AfterShovel(_strokes[cell], _config.BrushStrokesPerLayer, _config.MaxStrokes);
            Reveal(cell, false);
        }

        /// <summary>
        /// Test entry points skip the participant, reach and cooldown checks, leaving only CanDig.
        /// </summary>
        internal void ServerBrushForTests(int cell)
        {
            if (CanDig(cell))
            {
                _strokes[cell] += 1;
                Reveal(cell, gentle: true);
            }
        }

        internal void ServerShovelForTests(int cell)
        {
            if (CanDig(cell))
            {
                _strokes[cell] = (byte)ExcavationRules.AfterShovel(_strokes[cell], _config.BrushStrokesPerLayer, _config.MaxStrokes);
                Reveal(cell, gentle: false);
            }
        }

        /// <summary>
        /// A null context means no round is running. A cell at MaxStrokes is fully dug and takes no
        /// more strokes.
        /// </summary>
        private bool CanDig(int cell) => _context != null && cell >= 0 && cell < _cells.Length && _strokes[cell] < _config.MaxStrokes;

        // Вскрывает находки ячейки, чей слой уже снят.
        private void Reveal(int cell, bool gentle)
        {
            // One stroke can open several burials in the same cell if all their layers are now
            // cleared. Opened burials are skipped, so each one is revealed once.
            for (var i = 0; i < _burials.Count; i++)
            {
                var burial = _burials[i];
                if (_burialOpen[i] || burial.Cell != cell
                    || !ExcavationRules.IsLayerCleared(_strokes[cell], burial.Layer, _config.BrushStrokesPerLayer))
                {
                    continue;
                }

                _burialOpen[i] = true;
                _revealed.Value++;

                var find = _finds[_burialFind[i]];
                // ApplyCell puts the cell's centre at half its height, so this places the find
                // 0.35 m above the cell's current top.
                var rest = _cells[cell].transform.position + Vector3.up * (CellHeight(cell) * 0.5f + 0.35f);
                find.ServerRestore(rest, Quaternion.identity);

                // Кистью работают бережно; лопата может сломать находку.
                var stroke = !gentle && (ForceShovelBreakForTests ?? Random.value < _config.ShovelBreakChance);
                if (stroke && find.TryGetComponent<BreakableProp>(out var breakable))
                {
                    breakable.Break();
                }

                var nameKey = find.TryGetComponent<ExcavationFind>(out var meta) ? meta.NameKey : "find.pottery";
                ObserversRevealedRpc(nameKey, stroke);
            }
        }

        [ObserversRpc]
        private void ObserversRevealedRpc(string nameKey, bool cracked) => FindRevealed?.Invoke(nameKey, cracked);

        private void OnStrokesChanged(SyncListOperation op, int index, byte previous, byte next, bool asServer)
        {
            // Whole-list operations resize every cell. Single-entry changes resize only that cell.
            if (op == SyncListOperation.Clear || op == SyncListOperation.Complete)
            {
                for (var i = 0; i < _cells.Length; i++)
                {
                    ApplyCell(i);
                }
                return;
            }

            if (index >= 0 && index < _cells.Length)
            {
                ApplyCell(index);
            }
        }

        public float CellHeight(int cell)
        {
            // Height falls linearly with strokes. With 3 layers of 0.25 m and 4 strokes per layer
            // (MaxStrokes 12), 6 strokes give 0.75 × 0.5 = 0.375 m. A fully dug cell is held at
            // 0.02 m.
            var full = _config.Layers * _config.LayerHeight;
            var remaining = 1f - (float)StrokesOf(cell) / _config.MaxStrokes;
            return Mathf.Max(0.02f, full * remaining);
        }

        // Курган — насыпь: слои своей толщины, ячейка садится вниз до уровня земли.
        private void ApplyCell(int cell)
        {
            // Awake only logs a missing config, so resizing is skipped here rather than throwing.
            if (_config == null || cell >= _cells.Length)
            {
                return;
            }

            var t = _cells[cell].transform;
            var h = CellHeight(cell);
            var s = t.localScale;
            t.localScale = new Vector3(s.x, h, s.z);
            var p = t.localPosition;
            // Scaling Y and setting the centre to half the height keeps the bottom at local y = 0,
            // so the cell sinks toward the ground.
            t.localPosition = new Vector3(p.x, h * 0.5f, p.z);
        }

        private static float Flat(Vector3 offset) => new Vector2(offset.x, offset.z).magnitude;
    }

    public sealed class ExcavationCell : MonoBehaviour, IInteractable
    {
        /// <summary>
        /// Stays -1 until the activity binds the cell in Awake. Unbound cells refuse interaction.
        /// </summary>
        public int Index { get; private set; } = -1;
        public string Prompt => Loc.T("excavation.brush");

        private ExcavationActivity _site;

        internal void Bind(ExcavationActivity site, int index)
        {
            _site = site;
            Index = index;
        }

        public bool CanInteract(InteractionContext context) => _site != null && _site.CanBrush(Index);

        /// <summary>
        /// Sends the request without checking; the server RPC validates it.
        /// </summary>
        public void Interact(InteractionContext context) => _site.RequestBrush(Index);
    }
}
