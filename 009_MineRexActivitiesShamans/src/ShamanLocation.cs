/*
 * Describes one playable location in the scene: evidence anchors, hearth, play area, lights, props
 * and a van or sanctuary safe zone. Each enabled instance joins a static registry so Find can look
 * it up by id. The activity attaches itself through Game. Each frame the location compares the
 * main camera's distance to its centre and swaps in linear fog while the camera is near. The
 * previous fog settings are restored when the camera leaves or the component is disabled.
 */
using System.Collections.Generic;
using FishNet.Object;
using UnityEngine;

namespace MineRex.Activities.Shamans
{
    public sealed class ShamanLocation : MonoBehaviour
    {
        [Tooltip("id локации — как в поле location дела (aal, …)")]
        [SerializeField] private string _locationId = ShamanIds.DefaultLocation;
        [Tooltip("Точки, где проявляются улики (и логово духа)")]
        [SerializeField] private Transform[] _anchors = new Transform[0];
        [SerializeField] private Transform _hearth;
        [SerializeField, Min(.5f)] private float _hearthRadius = 1.6f;
        [Tooltip("Центр и радиус: игроки и вещи вне его дух не трогает")]
        [SerializeField] private Transform _center;
        [SerializeField, Min(5f)] private float _radius = 20f;
        [SerializeField] private Light[] _lights = new Light[0];
        [SerializeField] private ShamanProp[] _props = new ShamanProp[0];
        [Tooltip("Салон «буханки»: центр и поворот (масштаб 1); размер — _vanSize")]
        [SerializeField] private Transform _van;
        [SerializeField] private Vector3 _vanSize = new Vector3(2.4f, 2.4f, 4.8f);
        [SerializeField] private ShamanSanctuary _sanctuary;
        [Header("Горизонт")]
        [Tooltip("Дальний туман на время дела: город и горы мира за пределами локации не видны (владелец, 2026-10-26). 0 — не трогать")]
        [SerializeField, Min(0f)] private float _fogEnd = 170f;
        [SerializeField, Min(0f)] private float _fogStart = 60f;
        [Tooltip("Туман включается, только когда камера игрока ближе этого расстояния к локации, м (сцена локации загружена в мир всегда, а лежит далеко)")]
        [SerializeField, Min(20f)] private float _fogTriggerRadius = 150f;

        public string LocationId => _locationId;
        public Transform[] Anchors => _anchors;
        public Transform Hearth => _hearth;
        /// <summary>
        /// Shared by every instance: OnEnable adds to it and OnDisable removes from it, so only
        /// enabled locations can be found.
        /// </summary>
        private static readonly List<ShamanLocation> Loaded = new List<ShamanLocation>();

        public float HearthRadius => _hearthRadius;
        public Transform Center => _center;
        public float Radius => _radius;
        public Light[] Lights => _lights;
        public ShamanProp[] Props => _props;
        public Transform Van => _van;
        public ShamanSanctuary Sanctuary => _sanctuary;
        public void ConfigureSanctuary(ShamanSanctuary sanctuary) => _sanctuary = sanctuary;
        /// <summary>
        /// A configured sanctuary decides on its own. Otherwise the point is tested against a box
        /// in the van's local space: x and z are centred, and y runs from -0.5 up to the height.
        /// With the default size, local (1.0, 0.2, 2.3) is inside, while x = 1.3 exceeds the 1.2
        /// half-width.
        /// </summary>
        public bool InVan(Vector3 position)
        {
            if (_sanctuary != null) return _sanctuary.Contains(position);
            if (_van == null) return false;
            // InverseTransformPoint includes the van's scale, which is why the van transform is
            // expected at scale 1.
            var local = _van.InverseTransformPoint(position);
            return Mathf.Abs(local.x) <= _vanSize.x * .5f && Mathf.Abs(local.z) <= _vanSize.z * .5f
                && local.y >= -.5f && local.y <= _vanSize.y;
        }
        public ShamanActivity Game { get; internal set; }
        public void Configure(string locationId, Transform[] anchors, Transform hearth, Transform center,
            float radius, Light[] lights, ShamanProp[] props)
        {
            _locationId = locationId;
            _anchors = anchors;
            _hearth = hearth;
            _center = center;
            _radius = radius;
            _lights = lights;
            _props = props;
        }
        public void ConfigureVan(Transform van, Vector3 size)
        {
            _van = van;
            _vanSize = size;
        }
        /// <summary>
        /// Returns the first enabled location with an exactly equal id, or null. Destroyed entries
        /// fail Unity's null check and are skipped.
        /// </summary>
        public static ShamanLocation Find(string locationId)
        {
            foreach (ShamanLocation location in Loaded)
                if (location != null && location._locationId == locationId) return location;
            return null;
        }

        private void OnEnable() => Loaded.Add(this);

        private void Update()
        {
            Camera cam = Camera.main;
            if (cam == null) return;
            Vector3 at = _center != null ? _center.position : transform.position;
            // Squared distances avoid a square root: the default 150 m trigger compares against
            // 22500.
            bool near = (cam.transform.position - at).sqrMagnitude <= _fogTriggerRadius * _fogTriggerRadius;
            // Fog changes only on transitions, so the global settings are saved once on entry and
            // restored once on exit.
            if (near && !_fogApplied) ApplyFog();
            else if (!near && _fogApplied) RestoreFog();
        }
        private void OnDisable()
        {
            Loaded.Remove(this);
            // Restoring here returns the global fog to its saved state even if the camera was
            // still near when the location unloaded.
            RestoreFog();
        }

        private void ApplyFog()
        {
            // A fog end of 0 switches the feature off. _fogApplied then stays false and every
            // later call returns here.
            if (_fogApplied || _fogEnd <= 0f) return;
            // The current global fog is captured before overwriting, for RestoreFog to put back.
            _oldFog = RenderSettings.fog; _oldFogMode = RenderSettings.fogMode;
            _oldFogStart = RenderSettings.fogStartDistance; _oldFogEnd = RenderSettings.fogEndDistance;
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.Linear;
            RenderSettings.fogStartDistance = _fogStart;
            // The end is kept at least 10 m beyond the start: a start of 60 with an end of 40
            // becomes 70.
            RenderSettings.fogEndDistance = Mathf.Max(_fogEnd, _fogStart + 10f);
            _fogApplied = true;
        }
        private void RestoreFog()
        {
            // Without a matching ApplyFog there is nothing saved, so the global settings are left
            // untouched.
            if (!_fogApplied) return;
            RenderSettings.fog = _oldFog;
            RenderSettings.fogMode = _oldFogMode;
            RenderSettings.fogStartDistance = _oldFogStart;
            RenderSettings.fogEndDistance = _oldFogEnd;
            _fogApplied = false;
        }

        public bool FogApplied => _fogApplied;
        private bool _fogApplied;
        private bool _oldFog;
        private FogMode _oldFogMode;
        private float _oldFogStart, _oldFogEnd;
    }
}
