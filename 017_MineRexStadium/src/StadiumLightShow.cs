using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace MineRex.Stadium
{
    /// <summary>
    /// The stadium's light show. Every client runs its own, from its own analysis of the
    /// track it hears, so there is nothing to sync. The spotlights swing and change colour
    /// with the music and throw visible beams; the wall strips change colour on the beat;
    /// the house lights dim while the music plays.
    /// </summary>
    public sealed class StadiumLightShow : MonoBehaviour
    {
        /// <summary>
        /// Unity requires a power of two between 64 and 8192 for the spectrum size, and 512 bins is
        /// what the band split assumes.
        /// </summary>
        private const int SpectrumSize = 512;

        [SerializeField] private StadiumMusic _music;

        [Tooltip("Прозрачный аддитивный материал видимых лучей")]
        [SerializeField] private Material _beamMaterial;

        [Tooltip("Прожекторы под крышей (Spot): каждый качается и красится сам")]
        [SerializeField] private Light[] _spots = Array.Empty<Light>();
        [Tooltip("Светодиодные ленты на стенах (Unlit с _BaseColor)")]
        [SerializeField] private Renderer[] _strips = Array.Empty<Renderer>();
        [Tooltip("Обычный свет зала (лампы мачт): тускнеет, пока играет музыка")]
        [SerializeField] private Light[] _house = Array.Empty<Light>();
        [SerializeField, Min(0f)] private float _spotPeak = 6f;
        [SerializeField, Range(0f, 1f)] private float _houseDimmed = 0.12f;

        private readonly float[] _spectrum = new float[SpectrumSize];

        /// <summary>
        /// There is one normaliser per band, bass, mid and high, so each band scales to its own
        /// peak.
        /// </summary>
        private readonly LightShowMath.Normalizer[] _normalizers =
        {
            new LightShowMath.Normalizer(),
            new LightShowMath.Normalizer(),
            new LightShowMath.Normalizer(),
        };

        private readonly LightShowMath.BeatDetector _beat = new LightShowMath.BeatDetector();

        private Vector3 _bands;
        private float _level;
        private float _flash;
        private int _beatStep;

        private float[] _houseBase;
        private Quaternion[] _spotBase;
        private Renderer[] _beams;
        private MaterialPropertyBlock _block;
        /// <summary>
        /// This lets the dark state be written only once, instead of every frame while the stadium
        /// stays dark.
        /// </summary>
        private bool _wasDark;
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

        /// <summary>0 with the music off, 1 with the music on: how lit this frame is.</summary>
        public float Level => _level;

        /// <summary>Beats counted so far.</summary>
        public int BeatCount => _beatStep;

        /// <summary>The spotlights of the show.</summary>
        public Light[] Spots => _spots;

        public void Configure(StadiumMusic music, Light[] spots, Renderer[] strips, Light[] house,
            Material beamMaterial)
        {
            _music = music;
            // Null arrays become empty ones so that Awake and Apply can loop over them without
            // null checks.
            _spots = spots ?? Array.Empty<Light>();
            _strips = strips ?? Array.Empty<Renderer>();
            _house = house ?? Array.Empty<Light>();
            _beamMaterial = beamMaterial;
        }

        private void Awake()
        {
            _block = new MaterialPropertyBlock();
            // Base intensities are captured before any dimming, so later dimming always scales
            // from the scene's own values.
            _houseBase = new float[_house.Length];
            for (int i = 0; i < _house.Length; i++)
                _houseBase[i] = _house[i] != null ? _house[i].intensity : 0f;

            _spotBase = new Quaternion[_spots.Length];
            _beams = new Renderer[_spots.Length];
            // A single mesh is shared by every beam, so building it once is enough.
            Mesh beam = BuildBeamMesh();
            for (int i = 0; i < _spots.Length; i++)
            {
                if (_spots[i] == null) continue;
                _spotBase[i] = _spots[i].transform.localRotation;
                // Spots start off, because the show lights them only through Apply.
                _spots[i].intensity = 0f;

                // The visible cone of air this light throws: a child mesh stretching from the
                // lamp along its beam, hidden until the show starts.
                GameObject holder = new GameObject("Beam");
                holder.transform.SetParent(_spots[i].transform, false);
                MeshFilter filter = holder.AddComponent<MeshFilter>();
                filter.sharedMesh = beam;
                MeshRenderer renderer = holder.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = _beamMaterial;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                renderer.enabled = false;
                _beams[i] = renderer;
            }
        }

        /// <summary>
        /// A 20-sided cone, apex at the origin, opening along its local +Z to a closed end
        /// 9 m away.
        /// </summary>
        private static Mesh BuildBeamMesh()
        {
            const int Segments = 20;
            Vector3[] vertices = new Vector3[Segments + 2];
            int[] triangles = new int[Segments * 6];

            vertices[0] = Vector3.zero;
            vertices[1] = new Vector3(0f, 0f, 9f);
            for (int i = 0; i < Segments; i++)
            {
                float angle = i * Mathf.PI * 2f / Segments;
                vertices[i + 2] = new Vector3(Mathf.Cos(angle) * 1.6f, Mathf.Sin(angle) * 1.6f, 9f);
            }
            for (int i = 0; i < Segments; i++)
            {
                int a = i + 2;
                int b = (i + 1) % Segments + 2;
                // Each segment has a side triangle to the apex and a cap triangle to the centre of
                // the far end. Their winding is mirrored so both face outward.
                triangles[i * 6] = 0; triangles[i * 6 + 1] = b; triangles[i * 6 + 2] = a;
                triangles[i * 6 + 3] = 1; triangles[i * 6 + 4] = a; triangles[i * 6 + 5] = b;
            }

            Mesh mesh = new Mesh { name = "StadiumBeam", hideFlags = HideFlags.DontSave };
            mesh.vertices = vertices;
            mesh.triangles = triangles;
            mesh.RecalculateBounds();
            return mesh;
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            bool sounding = _music != null && _music.IsSounding;

            // A quick swing toward lit (full within 0.4 s) and a slower swing dark (1 s).
            _level = Mathf.MoveTowards(_level, sounding ? 1f : 0f, dt * (sounding ? 2.5f : 1f));

            // Analysis only runs while music sounds, so the bands freeze at their last values
            // during the fade to dark.
            if (sounding) Analyse(dt);

            // Apply still runs through the fade-out, so the lights dim gradually rather than
            // snapping off.
            if (_level <= 0.001f && !sounding)
            {
                if (!_wasDark) { Apply(0f); _wasDark = true; }
                return;
            }
            _wasDark = false;
            // The flash fades out in 0.25 s.
            _flash = Mathf.MoveTowards(_flash, 0f, dt * 4f);
            Apply(dt);
        }

        /// <summary>
        /// Reads the bands of the track that is playing from the engine's spectrum. When the
        /// spectrum is silent, a steady flicker stands in. The bands are normalised by their own
        /// decaying peak and smoothed; a beat in the bass moves the colours on and flashes.
        /// </summary>
        private void Analyse(float deltaTime)
        {
            AudioSource source = _music.Source;
            Vector3 raw = Vector3.zero;
            if (source != null)
            {
                source.GetSpectrumData(_spectrum, 0, FFTWindow.Hanning);
                raw = LightShowMath.Bands(_spectrum, AudioSettings.outputSampleRate);
            }
            // If the spectrum is all zeros, such as from a streamed or silent clip, this
            // substitute signal keeps the show moving. It has 2 cycles per second.
            if (raw.sqrMagnitude < 1e-12f)
            {
                float flicker = 0.5f + 0.5f * Mathf.Sin(Time.time * Mathf.PI * 4f);
                raw = new Vector3(flicker, flicker * 0.6f, 1f - flicker);
            }

            Vector3 normalized = new Vector3(
                _normalizers[0].Apply(raw.x, deltaTime),
                _normalizers[1].Apply(raw.y, deltaTime),
                _normalizers[2].Apply(raw.z, deltaTime));
            // Smoothing with a time constant of about 70 ms takes the jitter out of the lights,
            // while beat detection uses the unsmoothed bass.
            _bands = Vector3.Lerp(_bands, normalized, 1f - Mathf.Exp(-deltaTime * 14f));

            // The beat is detected on the raw normalised bass, so the smoothing adds no lag to
            // flashes.
            if (_beat.Update(normalized.x, deltaTime))
            {
                _beatStep++;
                _flash = 1f;
            }
        }

        private void Apply(float deltaTime)
        {
            float time = Time.time;

            for (int i = 0; i < _house.Length; i++)
            {
                if (_house[i] != null)
                    _house[i].intensity = _houseBase[i] * Mathf.Lerp(1f, _houseDimmed, _level);
            }

            for (int i = 0; i < _spots.Length; i++)
            {
                Light spot = _spots[i];
                if (spot == null) continue;

                // Spots take turns following bass, mids and highs, so a group of three shows all
                // three bands.
                float band = i % 3 == 0 ? _bands.x : i % 3 == 1 ? _bands.y : _bands.z;
                Color color = Color.HSVToRGB(
                    LightShowMath.Hue(time, i, _spots.Length, _beatStep), 0.85f, 1f);

                // The light has a floor of 0.25 at full level and peaks at 1.6 times the level
                // with a full band and a full flash, so the intensity can reach 1.6 times
                // _spotPeak.
                float lit = _level * (0.25f + band * 0.75f + _flash * 0.6f);
                spot.color = color;
                spot.intensity = _spotPeak * lit;

                float sway = Mathf.Sin(time * (0.7f + 0.13f * i) + i) * 28f;
                // Strong bass tips the spots by up to 10 degrees on top of their nod.
                float nod = Mathf.Sin(time * (0.5f + 0.09f * i) + i * 1.7f) * 12f - _bands.x * 10f;
                // The rotation is applied on top of the spot's stored base, so the swing never
                // drifts away from the authored aim.
                spot.transform.localRotation = _spotBase[i] * Quaternion.Euler(nod, sway, 0f);

                Renderer beam = _beams[i];
                if (beam != null)
                {
                    bool show = _level > 0.01f;
                    // The enabled flag is only written when it changes, which avoids touching the
                    // renderer state every frame.
                    if (beam.enabled != show) beam.enabled = show;
                    if (show)
                    {
                        // Beam opacity follows lit, so a beam fades with its own light.
                        _block.SetColor(BaseColorId, new Color(color.r, color.g, color.b, 0.16f * lit));
                        beam.SetPropertyBlock(_block);
                    }
                }
            }

            for (int i = 0; i < _strips.Length; i++)
            {
                Renderer strip = _strips[i];
                if (strip == null) continue;
                Color color = Color.HSVToRGB(
                    LightShowMath.Hue(time, i, _strips.Length, _beatStep), 0.9f, 1f);
                // Strips keep a glow of 0.15 even when the level is 0.
                float lit = Mathf.Lerp(0.15f, 0.35f + _bands.x * 0.65f + _flash * 0.3f, _level);
                _block.SetColor(BaseColorId, color * lit);
                strip.SetPropertyBlock(_block);
            }
        }
    }
}
