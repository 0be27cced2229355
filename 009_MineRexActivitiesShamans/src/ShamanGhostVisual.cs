/*
 * A spirit's body fades by writing a "_Dissolve" value to every skinned renderer. It sways a fixed
 * set of named bones around their rest pose, can spin its first child as a vortex, and carries a
 * particle aura tinted by kind. SetVisible only sets a target. LateUpdate moves the visibility
 * toward that target, and ForceVisible jumps straight to full. Awake reads the kind, the materials
 * and the vortex flag just once to build the aura and find the vortex, so a later Configure call
 * changes only the sway and not those parts.
 */
using System.Linq;
using UnityEngine;

namespace MineRex.Activities.Shamans
{
    /// <summary>
    /// Облик духа: плавно проявляется и растворяется, кости покачиваются, вокруг — туман.
    /// </summary>
    public sealed class ShamanGhostVisual : MonoBehaviour
    {
        [SerializeField] ShamanGhostKind _kind;
        [SerializeField] Material _mist;
        [SerializeField] Material _spark;
        [SerializeField] bool _vortex;

        public ShamanGhostKind Kind => _kind;
        public float Visibility => _alpha;

        public void Configure(ShamanGhostKind kind, Material mist, Material spark, bool vortex = false)
        {
            _kind = kind; _mist = mist; _spark = spark; _vortex = vortex;
        }

        Renderer[] _renderers;
        Transform[] _bones;
        Quaternion[] _rest;
        Transform _vortexBody;
        Quaternion _vortexRest;
        MaterialPropertyBlock _properties;
        ParticleSystem _aura;
        float _alpha;
        float _target;

        static readonly int Dissolve = Shader.PropertyToID("_Dissolve");

        void Awake()
        {
            // The `true` argument includes inactive children, so renderers that start disabled are
            // still faded.
            _renderers = GetComponentsInChildren<SkinnedMeshRenderer>(true).Cast<Renderer>().ToArray();
            string[] names = { "DEF-spine.003", "DEF-head", "DEF-forearm.L", "DEF-forearm.R", "DEF-upper_arm.L", "DEF-upper_arm.R" };
            // Only exact name matches are kept. A rig without these bones gives an empty array,
            // and the sway then does nothing.
            _bones = GetComponentsInChildren<Transform>(true).Where(t => names.Contains(t.name)).ToArray();
            // Rest rotations are captured once, so each frame's sway is set relative to the Awake
            // pose rather than added on top of the previous frame.
            _rest = _bones.Select(t => t.localRotation).ToArray();
            _properties = new MaterialPropertyBlock();
            if (_mist != null)
            {
                // Ashen and Frost get a warmer or a colder tint with 0.3 alpha, and every other
                // kind gets a dim blue with 0.25 alpha.
                var mist = _kind == ShamanGhostKind.Ashen ? new Color(0.58f, 0.32f, 0.18f, 0.3f)
                    : _kind == ShamanGhostKind.Frost ? new Color(0.55f, 0.8f, 0.95f, 0.3f)
                    : new Color(0.22f, 0.29f, 0.4f, 0.25f);
                // Ashen spirits use the spark material for their aura, and all others use the mist
                // material.
                _aura = ShamanSpectralEffects.Smoke("GhostWisps", transform,
                    _kind == ShamanGhostKind.Ashen ? _spark : _mist, mist, 12f, 0.8f, 36);
                _aura.transform.localPosition = Vector3.up * 0.75f;
            }
            if (_vortex && transform.childCount > 0)
            {
                _vortexBody = transform.GetChild(0);
                _vortexRest = _vortexBody.localRotation;
            }
            // The visibility starts at 0, so the spirit starts hidden with its renderers turned
            // off.
            ApplyVisibility();
        }

        public void SetVisible(bool visible) => _target = visible ? 1f : 0f;

        public void ForceVisible() { _alpha = _target = 1f; ApplyVisibility(); }

        void LateUpdate()
        {
            // At 2.5 per second, a full fade from 0 to 1 takes 0.4 s. ApplyVisibility runs only
            // when the value actually changed.
            float next = Mathf.MoveTowards(_alpha, _target, Time.deltaTime * 2.5f);
            if (!Mathf.Approximately(next, _alpha)) { _alpha = next; ApplyVisibility(); }
            // Below this value the renderers are off (the same cutoff as in ApplyVisibility), so
            // the bone and vortex animation is skipped.
            if (_alpha < 0.005f) return;

            // The vortex spins 110 degrees per second around its local Y axis, on top of its rest
            // rotation.
            if (_vortexBody != null)
                _vortexBody.localRotation = _vortexRest * Quaternion.Euler(0f, Time.time * 110f, 0f);

            // Пепельный качается быстро, иней — медленно, шёпот — размашистее.
            float speed = _kind == ShamanGhostKind.Ashen ? 4.2f : _kind == ShamanGhostKind.Frost ? 0.55f : 1.3f;
            // The amplitude is in degrees. Adding the bone index to each sine's phase keeps the
            // bones from moving in unison.
            int amplitude = _kind == ShamanGhostKind.Whisper ? 8 : 3;
            for (int i = 0; i < _bones.Length; i++)
                _bones[i].localRotation = _rest[i] * Quaternion.Euler(
                    Mathf.Sin(Time.time * speed + i) * amplitude,
                    Mathf.Sin(Time.time * 0.6f + i) * amplitude,
                    Mathf.Sin(Time.time * speed * 0.7f + i) * amplitude * 0.7f);
        }

        void ApplyVisibility()
        {
            if (_renderers == null) return;
            // The dissolve value is the inverse of visibility, so a visibility of 0.25 writes
            // 0.75.
            _properties.SetFloat(Dissolve, 1f - _alpha);
            foreach (var renderer in _renderers)
            {
                renderer.enabled = _alpha > 0.005f;
                renderer.SetPropertyBlock(_properties);
            }
            if (_aura != null)
            {
                var emission = _aura.emission;
                // The aura stops emitting below 0.25 visibility, while the body can still show
                // faintly up to that point.
                emission.enabled = _alpha > 0.25f;
            }
        }
    }
}
