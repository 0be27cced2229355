/*
 * Hides renderers lying in a zone other than the one holding the main camera, using
 * forceRenderingOff, and tracks what it hid so it can undo it. Only the first enabled instance in
 * a static list does work. Each LateUpdate finds the camera's zone, periodically re-collects
 * active renderers and walks them in round-robin batches; a zone change processes all of them at
 * once.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MineRex.World
{
    /// <summary>
    /// Рисуется только текущая область: рендереры из других областей скрыты.
    /// Работает один экземпляр на сцену (первый активный). Текущая область — та, где камера
    /// (с запасом у границы); вне всех областей остаётся прежняя.
    /// </summary>
    public sealed class ZoneVisibility : MonoBehaviour
    {
        /// <summary>
        /// Enable order decides which instance is in charge; disabling the leader passes the role
        /// to the next one.
        /// </summary>
        private static readonly List<ZoneVisibility> Active = new List<ZoneVisibility>();

        [Tooltip("Сколько рендереров проверять за кадр (новые и движущиеся предметы подхватываются волной)")]
        [SerializeField, Min(100)] private int _perFrame = 1500;

        [Tooltip("Как часто заново собирать список рендереров, с (появляются игроки, предметы)")]
        [SerializeField, Min(1f)] private float _refreshInterval = 4f;

        [Tooltip("Запас у границы области, м: камера в двух шагах за стеной всё ещё «в области»")]
        [SerializeField, Min(0f)] private float _cameraSlack = 2f;

        private readonly HashSet<Renderer> _hidden = new HashSet<Renderer>();
        private Renderer[] _renderers = new Renderer[0];
        private int _cursor;
        private float _nextRefresh;
        private WorldZone _current;

        public WorldZone Current => _current;
        public int HiddenCount => _hidden.Count;

        private void OnEnable()
        {
            Active.Add(this);
        }

        private void OnDisable()
        {
            Active.Remove(this);
            // Restores every renderer this instance hid, so none stay invisible after it stops
            // working.
            ShowAll();
        }

        private void LateUpdate()
        {
            if (Active.Count == 0 || Active[0] != this)
            {
                return;
            }
            Camera cam = Camera.main;
            if (cam == null || !cam.isActiveAndEnabled)
            {
                return;
            }

            WorldZone zone = WorldBounds.FindZone(cam.transform.position, _cameraSlack);
            // A null zone, with the camera outside every zone, keeps the previous zone instead of
            // clearing it.
            bool changed = zone != null && !ReferenceEquals(zone, _current);
            if (changed)
            {
                _current = zone;
            }
            if (_current == null)
            {
                return; // в мире без областей видно всё
            }

            if (changed || Time.unscaledTime >= _nextRefresh)
            {
                _nextRefresh = Time.unscaledTime + _refreshInterval;
                _renderers = Object.FindObjectsByType<Renderer>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
                _cursor = 0;
            }

            // Example: 4000 renderers at 1500 per frame give a full pass about every 2.7 frames;
            // on a zone change all 4000 are handled in that frame, so the switch is immediate.
            int count = changed ? _renderers.Length : Mathf.Min(_perFrame, _renderers.Length);
            for (int i = 0; i < count; i++)
            {
                if (_cursor >= _renderers.Length)
                {
                    _cursor = 0;
                }
                Apply(_renderers[_cursor++]);
            }
            if (changed)
            {
                // Drops destroyed renderers, which the hidden set would otherwise keep.
                _hidden.RemoveWhere(r => r == null);
            }
        }

        private void Apply(Renderer renderer)
        {
            if (renderer == null)
            {
                return;
            }
            // Zero slack: a renderer belongs to a zone only if its bounds center lies inside it,
            // and renderers outside every zone are never hidden.
            WorldZone own = WorldBounds.FindZone(renderer.bounds.center, 0f);
            if (own != null && !ReferenceEquals(own, _current))
            {
                // Renderers already switched off elsewhere are not taken over: they never enter
                // _hidden and are never turned back on here.
                if (!renderer.forceRenderingOff)
                {
                    renderer.forceRenderingOff = true;
                    _hidden.Add(renderer);
                }
            }
            else if (_hidden.Remove(renderer))
            {
                renderer.forceRenderingOff = false;
            }
        }

        private void ShowAll()
        {
            foreach (Renderer renderer in _hidden)
            {
                if (renderer != null)
                {
                    renderer.forceRenderingOff = false;
                }
            }
            _hidden.Clear();
        }
    }
}
