/*
 * Builds at runtime a global post-processing volume with ACES tonemapping, bloom, vignette and
 * colour adjustments, and lets its owner drive their values each frame through Apply with a
 * PostFxState. Create is the entry point: it makes a child object, adds the component and builds
 * the profile, and Apply does nothing on an instance that never built one. Once a second the
 * component turns post-processing on for whatever camera is Camera.main, and it destroys the
 * profile it created when it goes away.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace MineRex.World
{
    /// <summary>
    /// Пост-обработка сцены, рождается и живёт внутри DayNightCycle: тон-маппинг ACES,
    /// bloom, виньетка, насыщенность. Профиль глобальный (priority 10); пост-обработка
    /// раз в секунду включается на главной камере.
    /// </summary>
    public sealed class HubPostFx : MonoBehaviour
    {
        /// <summary>
        /// Where another volume sets the same override, the one with higher priority wins.
        /// </summary>
        private const float VolumePriority = 10f;

        private float _cameraTimer;

        /// <summary>
        /// These read-backs return 0 until Build has run.
        /// </summary>
        public float BloomIntensity => _bloom != null ? _bloom.intensity.value : 0f;
        public float VignetteIntensity => _vignette != null ? _vignette.intensity.value : 0f;
        public float Saturation => _color != null ? _color.saturation.value : 0f;
        public bool IsAcesTonemapped => _profile != null
            && _profile.TryGet(out Tonemapping tonemapping)
            && tonemapping.mode.value == TonemappingMode.ACES;

        private UnityEngine.Rendering.VolumeProfile _profile;
        private Bloom _bloom;
        private Vignette _vignette;
        private ColorAdjustments _color;

        public static HubPostFx Create(Transform parent)
        {
            var go = new GameObject("HubPostFx");
            go.transform.SetParent(parent, false);

            var fx = go.AddComponent<HubPostFx>();
            fx.Build();
            return fx;
        }

        private void Build()
        {
            _profile = ScriptableObject.CreateInstance<VolumeProfile>();

            _profile.Add<Tonemapping>(true).mode.Override(TonemappingMode.ACES);

            _bloom = _profile.Add<Bloom>(true);

            _vignette = _profile.Add<Vignette>(true);
            // Vignette shape is fixed here; only its intensity changes through Apply.
            _vignette.smoothness.Override(0.6f);
            _vignette.rounded.Override(false);

            _color = _profile.Add<ColorAdjustments>(true);

            var volume = gameObject.AddComponent<Volume>();
            volume.isGlobal = true;
            volume.priority = VolumePriority;
            volume.sharedProfile = _profile;
        }

        public void Apply(PostFxState state)
        {
            if (_profile == null)
            {
                return;
            }

            _bloom.threshold.Override(state.BloomThreshold);
            _bloom.intensity.Override(state.BloomIntensity);
            _bloom.scatter.Override(state.BloomScatter);

            _vignette.intensity.Override(state.Vignette);

            _color.saturation.Override(state.Saturation);
            _color.colorFilter.Override(state.ColorFilter);
            _color.postExposure.Override(state.Exposure);
        }

        private void Update()
        {
            // Unscaled time keeps the check running while Time.timeScale is 0.
            _cameraTimer -= Time.unscaledDeltaTime;
            if (_cameraTimer > 0f)
            {
                return;
            }

            // Repeated because the main camera can be replaced or created after this object.
            _cameraTimer = 1f;
            var camera = Camera.main;
            if (camera != null)
            {
                camera.GetUniversalAdditionalCameraData().renderPostProcessing = true;
            }
        }

        private void OnDestroy()
        {
            if (_profile != null)
            {
                // The profile comes from CreateInstance rather than an asset, so this component
                // owns it and destroys it.
                Destroy(_profile);
            }
        }
    }
}
