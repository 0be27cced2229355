/*
 * Drives a two-leaf sliding door from a box sensor. Each frame, Update checks the box for any
 * non-trigger collider with an attached Rigidbody. The door stays open until _closeDelay seconds
 * after the last detection, and an open or close sound plays on each change. Update then advances
 * a 0..1 open fraction through AutoDoorMath and places both leaves from it. Start caches the
 * leaves' closed local positions and child colliders, so code-built doors must call Configure
 * before Start; Update does nothing until that cache exists.
 */
using MineRex.Core;
using UnityEngine;

namespace MineRex.World
{
    /// <summary>
    /// Автоматическая раздвижная дверь: две створки, которые разъезжаются в противоположные стороны.
    /// Открыта = хоть одно тело с Rigidbody в зоне датчика.
    /// Открытая створка не мешает проходу (коллайдеры выключены), закрытая — мешает.
    /// </summary>
    public sealed class AutoDoor : MonoBehaviour
    {
        [Tooltip("Куда уезжает створка A при открытии, м (в локальных осях двери); B уезжает в противоположную сторону")]
        [SerializeField] private Vector3 _openOffsetA = new Vector3(0f, 0f, 2f);

        [Tooltip("Центр зоны датчика, локально; размер — полные размеры по осям двери")]
        [SerializeField] private Vector3 _sensorCenter = Vector3.zero;
        /// <summary>
        /// These are full extents along the door's axes; Occupied halves them for OverlapBox, so 10
        /// × 3 × 8 spans ±5, ±1.5 and ±4 m around the centre.
        /// </summary>
        [SerializeField] private Vector3 _sensorSize = new Vector3(10f, 3f, 8f);
        /// <summary>
        /// Time for a full closed-to-open travel; closing moves at the same rate.
        /// </summary>
        [SerializeField, Min(0.1f)] private float _openSeconds = 1.2f;
        [SerializeField, Min(0f)] private float _closeDelay = 2f;

        [Tooltip("Створка пропускает людей, когда открыта больше чем на эту долю")]
        [SerializeField, Range(0.1f, 0.9f)] private float _blockUntil = 0.6f;

        [Tooltip("Громкость звука открытия/закрытия (7.11)")]
        [SerializeField, Range(0f, 1f)] private float _soundVolume = 0.6f;

        [SerializeField] private Transform _leafA;
        [SerializeField] private Transform _leafB;
        private Vector3 _closedA;
        private Vector3 _closedB;
        private Collider[] _collidersA;
        private Collider[] _collidersB;
        /// <summary>
        /// Reusable query buffer; Occupied doubles it whenever a query fills it, up to 4096
        /// entries.
        /// </summary>
        private Collider[] _hits = new Collider[32];
        private float _fraction;
        private bool _wasOpen;
        /// <summary>
        /// Negative infinity keeps the open test false until something is first detected.
        /// </summary>
        private float _lastPresence = float.NegativeInfinity;
        private int _lastSound = -1;

        public float Fraction => _fraction;

        public void Configure(Transform leafA, Transform leafB, Vector3 openOffsetA,
            Vector3 sensorCenter, Vector3 sensorSize)
        {
            _leafA = leafA;
            _leafB = leafB;
            _openOffsetA = openOffsetA;
            _sensorCenter = sensorCenter;
            _sensorSize = sensorSize;
        }

        private void Start()
        {
            _closedA = _leafA.localPosition;
            _closedB = _leafB.localPosition;
            _collidersA = _leafA.GetComponentsInChildren<Collider>();
            _collidersB = _leafB.GetComponentsInChildren<Collider>();
        }

        private void Update()
        {
            if (_collidersA == null)
            {
                return;
            }

            if (Occupied())
            {
                _lastPresence = Time.time;
            }

            // Example: if the last detection was at 10.0 s and the delay is 2 s, the door stays
            // open until 12.0 s.
            bool open = Time.time - _lastPresence < _closeDelay;
            // Sound fires only on transitions; _wasOpen starts false, so a door that begins closed
            // makes no sound at start.
            if (open != _wasOpen)
            {
                _wasOpen = open;
                PlaySound(open);
            }

            // The fraction advances linearly; only leaf positions use the eased curve, while the
            // blocking test below uses the raw fraction.
            _fraction = AutoDoorMath.Step(_fraction, open, _openSeconds, Time.deltaTime);
            float eased = AutoDoorMath.Ease(_fraction);
            _leafA.localPosition = _closedA + _openOffsetA * eased;
            // Leaf B moves by the negated offset, so the two leaves part symmetrically.
            _leafB.localPosition = _closedB - _openOffsetA * eased;
            // With defaults (1.2 s, 0.6), colliders turn off 0.72 s into opening and turn back on
            // once closing brings the fraction below 0.6.
            bool blocking = AutoDoorMath.BlocksPassage(_fraction, _blockUntil);
            Toggle(_collidersA, blocking);
            Toggle(_collidersB, blocking);
        }

        private void PlaySound(bool open)
        {
            SfxLibrary library = Sfx.Library;
            if (library == null)
            {
                return;
            }

            AudioClip[] clips = open ? library.DoorOpen : library.DoorClose;
            Sfx.PlayAt(Sfx.Pick(clips, ref _lastSound),
                transform.TransformPoint(_sensorCenter), _soundVolume);
        }

        private bool Occupied()
        {
            Vector3 center = transform.TransformPoint(_sensorCenter);
            int count = Physics.OverlapBoxNonAlloc(center, _sensorSize * 0.5f, _hits,
                transform.rotation, ~0, QueryTriggerInteraction.Ignore);
            // A full buffer may mean results were cut off, so the buffer is doubled and the query
            // repeated.
            while (count == _hits.Length && _hits.Length < 4096)
            {
                System.Array.Resize(ref _hits, _hits.Length * 2);
                count = Physics.OverlapBoxNonAlloc(center, _sensorSize * 0.5f, _hits,
                    transform.rotation, ~0, QueryTriggerInteraction.Ignore);
            }

            // If 4096 entries are still full, an allocating OverlapBox returns every overlap, and
            // its array length replaces count.
            Collider[] hits = count == _hits.Length
                ? Physics.OverlapBox(center, _sensorSize * 0.5f, transform.rotation, ~0,
                    QueryTriggerInteraction.Ignore)
                : _hits;
            if (hits != _hits)
            {
                count = hits.Length;
            }

            for (int i = 0; i < count; i++)
            {
                // Triggers are already excluded by the query, so any remaining collider with a
                // Rigidbody counts as presence.
                if (hits[i].attachedRigidbody != null)
                {
                    return true;
                }
            }

            return false;
        }

        private static void Toggle(Collider[] colliders, bool enabled)
        {
            foreach (Collider c in colliders)
            {
                // Null entries are skipped, and enabled is written only when it changes.
                if (c != null && c.enabled != enabled)
                {
                    c.enabled = enabled;
                }
            }
        }
    }

    public static class AutoDoorMath
    {
        /// <summary>Шаг доли открытия за кадр: openSeconds — полный путь от закрытия до открытия.</summary>
        public static float Step(float current, bool open, float openSeconds, float deltaTime)
        {
            // openSeconds is floored at 0.01 to avoid dividing by zero. For example, 1.2 s gives
            // about 0.83 per second, roughly 0.0139 per frame at 60 fps.
            float speed = 1f / Mathf.Max(openSeconds, 0.01f);
            return Mathf.MoveTowards(current, open ? 1f : 0f, speed * deltaTime);
        }

        /// <summary>
        /// SmoothStep starts and ends with zero slope, so the leaves ease in and out; the input is
        /// clamped to 0..1 first.
        /// </summary>
        public static float Ease(float fraction) => Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(fraction));

        /// <summary>Створка пропускает, когда открыта больше чем на threshold.</summary>
        public static bool BlocksPassage(float fraction, float threshold) => fraction < threshold;
    }
}
