/*
 * Lights any number of lamp positions at night with a small pool of point lights. Update finds a
 * DayNightCycle if none was supplied, rebuilds the pool from that cycle's config, sets the
 * emission of the lamp-head renderers from the night factor and, while it is night, moves the pool
 * lights to the lamps nearest the camera every 0.4 s and sets their intensity. By day the whole
 * pool is switched off. Configure supplies cycle, positions and renderers; without it the
 * Inspector values are used.
 */
using UnityEngine;

namespace MineRex.World
{
    /// <summary>
    /// Фонари ночью. Спавнщик отдаёт позиции и эмиссионные рендереры; компонент
    /// раз в 0.4 с перетасовывает пул точечных светов на ближайшие к камере фонари,
    /// ночью включает их с яркостью из конфига, днём выключает. Эмиссия головок
    /// следует за ночным фактором.
    /// </summary>
    public sealed class NightLamps : MonoBehaviour
    {
        const float ReassignSeconds = 0.4f;

        const float LampDrop = 0.35f; // центр свечения — под головкой фонаря

        /// <summary>
        /// Cached once for all instances instead of looking the name up per renderer.
        /// </summary>
        static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");

        [SerializeField]
        DayNightCycle _cycle;

        [Tooltip("Где висят светильники (мир): под головкой фонаря")]
        [SerializeField]
        Vector3[] _positions = new Vector3[0];

        [Tooltip("Головки фонарей: у их материала включена эмиссия")]
        [SerializeField]
        Renderer[] _glow = new Renderer[0];

        /// <summary>
        /// Only these lights ever shine; their count comes from the cycle config, not from the
        /// number of lamps.
        /// </summary>
        Light[] _pool = new Light[0];

        float _timer;

        /// <summary>
        /// Throttles the scene search for a cycle to once a second while none is found.
        /// </summary>
        float _resolveTimer;

        /// <summary>
        /// -1 lies below any real factor, so the first ApplyGlow always writes the emission.
        /// </summary>
        float _lastFactor = -1f;

        /// <summary>
        /// Cycle the current pool was built from; any other cycle triggers a rebuild.
        /// </summary>
        DayNightCycle _builtFor;

        /// <summary>
        /// One block reused for every renderer, so emission changes allocate nothing per frame and
        /// shared materials stay untouched.
        /// </summary>
        MaterialPropertyBlock _block;

        public int LitCount
        {
            get
            {
                var count = 0;
                foreach (var lamp in _pool)
                {
                    // Counts pool lights that are on and visibly bright, not lamps, so the result
                    // is at most the pool size.
                    count += lamp != null && lamp.enabled && lamp.intensity > 0.01f ? 1 : 0;
                }
                return count;
            }
        }

        public int LampCount => _positions.Length;

        /// <summary>Пул точечных светов.</summary>
        public Light[] Pool => _pool;

        /// <summary>Ночной фактор: 0 день, 1 глубокая ночь.</summary>
        public float GlowFactor { get; private set; }

        /// <summary>
        /// Rebuilds nothing itself: a new cycle differs from _builtFor, so Update rebuilds the
        /// pool, and new positions are used at the next reassignment.
        /// </summary>
        public void Configure(DayNightCycle cycle, Vector3[] positions, Renderer[] glow)
        {
            _cycle = cycle;
            _positions = positions;
            _glow = glow;
        }

        void Awake()
        {
            _block = new MaterialPropertyBlock();

            // Пул по умолчанию; найденный в Update цикл пересобирает его по своему конфигу.
            Build(8, 16f, new Color(1f, 0.78f, 0.5f));
        }

        void Build(int size, float range, Color color)
        {
            // Lights of the previous pool are destroyed first, so a rebuild leaves no orphaned
            // lights behind.
            foreach (var lamp in _pool)
            {
                if (lamp != null)
                {
                    Destroy(lamp.gameObject);
                }
            }

            _pool = new Light[size];
            for (var i = 0; i < size; i++)
            {
                var go = new GameObject("LampLight_" + i);
                go.transform.SetParent(transform, false);
                var light = go.AddComponent<Light>();
                light.type = LightType.Point;
                light.shadows = LightShadows.None;
                light.range = range;
                light.color = color;
                light.intensity = 0f;
                // New lights start off; Reassign enables them and Update sets their intensity.
                light.enabled = false;
                _pool[i] = light;
            }
        }

        void Update()
        {
            if (_cycle == null)
            {
                _resolveTimer -= Time.deltaTime;
                if (_resolveTimer > 0f)
                {
                    return;
                }

                _resolveTimer = 1f;
                _cycle = FindAnyObjectByType<DayNightCycle>();
                // A cycle found without config is dropped and searched for again a second later.
                if (_cycle == null || _cycle.Config == null)
                {
                    _cycle = null;
                    return;
                }
            }

            if (_cycle.Config == null)
            {
                return;
            }

            // A rebuild discards the current placement; the new lights stay off until the next
            // Reassign.
            if (_builtFor != _cycle)
            {
                _builtFor = _cycle;
                Build(_cycle.Config.LampPoolSize, _cycle.Config.LampRange, _cycle.Config.LampColor);
            }

            var factor = _cycle.NightFactor;
            ApplyGlow(factor);

            // A night factor near zero counts as day: all pool lights go off and no placement is
            // computed. The reassignment timer does not run by day, so when night returns lights
            // appear after whatever was left of it, at most 0.4 s.
            if (factor <= 0.005f)
            {
                SwitchOffPool();
                return;
            }

            _timer -= Time.deltaTime;
            if (_timer <= 0f)
            {
                _timer = ReassignSeconds;
                Reassign();
            }

            // One intensity for every placed light: LampIntensity 2 at night factor 0.5 gives 1.
            var intensity = _cycle.Config.LampIntensity * factor;
            foreach (var lamp in _pool)
            {
                if (lamp.enabled)
                {
                    lamp.intensity = intensity;
                }
            }
        }

        void ApplyGlow(float factor)
        {
            // Changes under 0.005 are skipped so the renderers are not touched every frame.
            if (Mathf.Abs(factor - _lastFactor) < 0.005f && _lastFactor >= 0f)
            {
                return;
            }

            _lastFactor = factor;
            GlowFactor = factor;
            // Emission is LampColor scaled by LampGlow and the factor, so it turns black by day.
            var color = _cycle.Config.LampColor * (_cycle.Config.LampGlow * factor);
            foreach (var glow in _glow)
            {
                if (glow == null)
                {
                    continue;
                }

                // Reading the block first keeps other per-renderer properties already set in it.
                glow.GetPropertyBlock(_block);
                _block.SetColor(EmissionColor, color);
                glow.SetPropertyBlock(_block);
            }
        }

        void SwitchOffPool()
        {
            foreach (var lamp in _pool)
            {
                if (lamp != null && lamp.enabled)
                {
                    lamp.intensity = 0f;
                    lamp.enabled = false;
                }
            }
        }

        /// <summary>K ближайших к камере фонарей по плоской дистанции.</summary>
        void Reassign()
        {
            var cam = Camera.main;
            // Distances are measured from the main camera, or from this object when there is none.
            var center = cam != null ? cam.transform.position : transform.position;

            // Number of slots that can be filled: with 8 lights and 3 lamps only 3 are placed.
            var size = Mathf.Min(_pool.Length, _positions.Length);
            var bestIndex = new int[size];
            var bestDist = new float[size];
            for (var i = 0; i < size; i++)
            {
                bestIndex[i] = -1;
                bestDist[i] = float.MaxValue;
            }

            for (var p = 0; p < _positions.Length; p++)
            {
                var dx = _positions[p].x - center.x;
                var dz = _positions[p].z - center.z;
                // Squared distance on the XZ plane: height is ignored, and skipping the square
                // root keeps the order unchanged.
                var dist = dx * dx + dz * dz;

                // bestDist stays sorted ascending; a closer lamp is inserted at its place and the
                // farthest entry falls off the end. With 2 slots and distances 9, 4, 1 the list
                // goes [9, max] → [4, 9] → [1, 4].
                for (var i = 0; i < size; i++)
                {
                    if (dist >= bestDist[i])
                    {
                        continue;
                    }

                    for (var j = size - 1; j > i; j--)
                    {
                        bestDist[j] = bestDist[j - 1];
                        bestIndex[j] = bestIndex[j - 1];
                    }

                    bestDist[i] = dist;
                    bestIndex[i] = p;
                    break;
                }
            }

            for (var i = 0; i < _pool.Length; i++)
            {
                var lamp = _pool[i];
                // Slots left at index -1 and lights beyond size are switched off.
                if (i < size && bestIndex[i] >= 0)
                {
                    lamp.transform.position = _positions[bestIndex[i]] + Vector3.down * LampDrop;
                    lamp.enabled = true;
                }
                else
                {
                    lamp.enabled = false;
                }
            }
        }
    }
}
