/*
 * While the local player holds this mirror prop, the mirror is posed in front of the camera and a
 * planar reflection is rendered into it. The reflection comes from a hidden camera drawing into a
 * render texture. A ghost apparition lives on a layer the main camera no longer draws, so it
 * appears only in the glass. LateUpdate checks the hold, finds the mirror surface, creates
 * resources on first use, then poses, updates the apparition and renders, in that order. When the
 * mirror stops being held, or the component is disabled or destroyed, Release undoes all of it.
 * The high execution order places this LateUpdate after scripts of lower order, such as the
 * default 0.
 */
using UnityEngine;

namespace MineRex.Activities.Shamans
{
    [DefaultExecutionOrder(1000)]
    public sealed class ShamanMirrorReflection : MonoBehaviour
    {
        /// <summary>
        /// This layer is stripped from the main camera in CreateResources and added to the mirror
        /// camera, so anything placed on it is seen only in reflection.
        /// </summary>
        public const int ReflectionLayer = 31;
        public const float ShowRadius = 14f;

        ShamanActivity _game;
        ShamanProp _prop;
        ShamanSpectralCatalog _catalog;
        Renderer _surface;
        MeshFilter _filter;
        Material[] _original;
        Material _material;
        Vector3 _axis;
        Bounds _bounds;
        Camera _source;
        Camera _camera;
        RenderTexture _target;
        GameObject _apparition;
        ShamanGhostKind _kind;
        /// <summary>
        /// _slot stays -1 until FindSurface picks the material slot that gets the reflection
        /// material.
        /// </summary>
        int _slot = -1, _oldMask;
        Transform _display;
        Quaternion _displayRotation;
        Vector3 _displayPosition, _displayScale;
        bool _displayPosed;
        Transform _displayParent;
        Transform _presentation;

        public RenderTexture Reflection => _target;
        public bool IsRendering => _target != null;

        public void Configure(ShamanActivity game, ShamanProp prop, ShamanSpectralCatalog catalog)
        {
            _game = game;
            _prop = prop;
            _catalog = catalog;
        }

        #region Mirror Discovery

        /// <summary>
        /// Picks the first mesh renderer, including inactive ones, that has a material named with
        /// "SP_Mirror" and a usable mesh. The slot is clamped to the submesh count for the bounds.
        /// The thinnest bounds axis becomes the local mirror normal: a size of (0.02, 0.5, 0.4)
        /// gives right.
        /// </summary>
        bool FindSurface()
        {
            foreach (MeshRenderer candidate in GetComponentsInChildren<MeshRenderer>(true))
            {
                Material[] materials = candidate.sharedMaterials;
                for (int slot = 0; slot < materials.Length; slot++)
                {
                    if (materials[slot] == null || !materials[slot].name.Contains("SP_Mirror")) continue;
                    MeshFilter candidateFilter = candidate.GetComponent<MeshFilter>();
                    if (candidateFilter == null || candidateFilter.sharedMesh == null) continue;
                    _surface = candidate;
                    _filter = candidateFilter;
                    _slot = slot;
                    _original = materials;
                    _bounds = candidateFilter.sharedMesh.GetSubMesh(Mathf.Min(slot, candidateFilter.sharedMesh.subMeshCount - 1)).bounds;
                    Vector3 size = _bounds.size;
                    _axis = size.x < size.y && size.x < size.z ? Vector3.right : size.y < size.z ? Vector3.up : Vector3.forward;
                    return true;
                }
            }
            return false;
        }

        #endregion

        #region Mirror Update

        void LateUpdate()
        {
            // Without a game, prop, catalog or a local hold, resources are released every frame;
            // once nothing is allocated this only resets the presentation state.
            if (_game == null || _prop == null || _catalog == null || !_game.SpectralHeldLocally(_prop))
            {
                Release();
                return;
            }
            // The search is retried each frame until a mirror surface turns up.
            if (_surface == null && !FindSurface()) return;
            if (_source == null) _source = Camera.main;
            if (_source == null) return;
            // Resources are created once per hold; Release clears _target, so the next hold
            // creates them again.
            if (_target == null) CreateResources();
            PoseHeldSurface();
            UpdateApparition();
            RenderMirror();
        }

        #endregion

        #region Held Presentation

        void PoseHeldSurface()
        {
            // The first time, PreparedVisual's parent and local pose are saved for Release. It is
            // then moved under a child whose scale is the inverse of the prop's lossy scale, so
            // the prop's scale does not affect the held size.
            if (_display == null) _display = transform.Find("PreparedVisual");
            if (_display == null) return;
            if (!_displayPosed)
            {
                _displayParent = _display.parent;
                _displayRotation = _display.localRotation;
                _displayPosition = _display.localPosition;
                _displayScale = _display.localScale;
                _displayPosed = true;
                _presentation = new GameObject("HeldMirrorPose").transform;
                _presentation.SetParent(transform, false);
                Vector3 parentScale = transform.lossyScale;
                _presentation.localScale = new Vector3(1f / parentScale.x, 1f / parentScale.y, 1f / parentScale.z);
                _display.SetParent(_presentation, false);
            }
            _display.localPosition = Vector3.zero;
            _display.localScale = Vector3.one;
            // The mirror face is turned relative to the camera: its forward points along the
            // camera's down and its up along the camera's back.
            _display.rotation = Quaternion.LookRotation(-_source.transform.up, -_source.transform.forward);
            Bounds bounds = _filter.sharedMesh.bounds;
            // Measures the mesh bounds as seen from the camera by transforming all eight corners.
            // Bit 0, 1 and 2 of the index choose the x, y and z sign, so index 5 (binary 101) is
            // the (+, -, +) corner.
            Vector3 min = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity), max = -min;
            for (int index = 0; index < 8; index++)
            {
                Vector3 local = bounds.center + Vector3.Scale(bounds.extents,
                    new Vector3(0 == (index & 1) ? -1 : 1, 0 == (index & 2) ? -1 : 1, 0 == (index & 4) ? -1 : 1));
                Vector3 point = _source.transform.InverseTransformPoint(_filter.transform.TransformPoint(local));
                min = Vector3.Min(min, point); max = Vector3.Max(max, point);
            }
            Vector3 extent = max - min;
            // The scale fits the mirror within 0.28 m across and 0.42 m high in camera space. An
            // extent of 0.56 by 0.6 gives min(0.5, 0.7) = 0.5; the 0.001 floor avoids division by
            // zero.
            float scale = Mathf.Min(.28f / Mathf.Max(extent.x, .001f), .42f / Mathf.Max(extent.y, .001f));
            _display.localScale *= scale;
            Vector3 current = _filter.transform.TransformPoint(bounds.center);
            // The visual is shifted so the bounds centre lands 0.18 m right, 0.08 m down and 0.57
            // m ahead of the camera.
            _display.position += _source.transform.TransformPoint(new Vector3(.18f, -.08f, .57f)) - current;
        }

        #endregion

        #region Reflection Resources

        void CreateResources()
        {
            _oldMask = _source.cullingMask;
            // The original mask is kept for Release and for the mirror camera; removing layer 31
            // hides the apparition from the main view.
            _source.cullingMask &= ~(1 << ReflectionLayer);
            _target = new RenderTexture(512, 512, 16, RenderTextureFormat.ARGB32) { name = "ShamanMirrorReflection", antiAliasing = 1 };
            _target.Create();
            // The reflection material is a new instance made from the catalog's mirror material.
            // It replaces only the mirror slot in a cloned array, and the original array is
            // restored in Release.
            _material = new Material(_catalog.Mirror) { name = "HeldMirrorReflection" };
            _material.SetTexture("_ReflectionTex", _target);
            Material[] materials = (Material[])_original.Clone();
            materials[_slot] = _material;
            _surface.sharedMaterials = materials;
            GameObject cameraObject = new GameObject("ShamanMirrorCamera");
            _camera = cameraObject.AddComponent<Camera>();
            // Disabled, the camera renders only on the explicit Render call in RenderMirror.
            _camera.enabled = false;
        }

        void UpdateApparition()
        {
            // The apparition shows within 14 m of the spirit's lair, or anywhere while the threat
            // is Hunting.
            bool show = Vector3.Distance(_source.transform.position, _game.SpectralLair) < ShowRadius
                || _game.HorrorThreatState == HorrorThreat.Hunting;
            // A change of ghost kind destroys the old apparition so the matching prefab is spawned
            // below.
            if (_apparition != null && _kind != _game.GhostKind) { Object.Destroy(_apparition); _apparition = null; }
            if (_apparition == null && show)
            {
                GameObject prefab = _catalog.Ghost(_game.GhostKind);
                if (prefab == null) return;
                _kind = _game.GhostKind;
                _apparition = Object.Instantiate(prefab);
                _apparition.name = "MirrorOnlyApparition";
                // Every child goes on the reflection-only layer, visibility is forced, and
                // particle systems are stopped and cleared.
                foreach (Transform item in _apparition.GetComponentsInChildren<Transform>(true)) item.gameObject.layer = ReflectionLayer;
                ShamanGhostVisual visual = _apparition.GetComponent<ShamanGhostVisual>();
                if (visual != null) visual.ForceVisible();
                foreach (ParticleSystem item in _apparition.GetComponentsInChildren<ParticleSystem>()) item.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
            if (_apparition == null) return;
            _apparition.SetActive(show);
            HorrorThreat threat = _game.HorrorThreatState;
            // During Hunting or Warning the apparition tracks the spirit's position. Otherwise it
            // sits at the lair, lowered or raised to navmesh height found within 1.5 m.
            Vector3 target = threat == HorrorThreat.Hunting || threat == HorrorThreat.Warning
                ? _game.SpectralPosition : _game.SpectralLair;
            if (threat != HorrorThreat.Hunting && threat != HorrorThreat.Warning
                && UnityEngine.AI.NavMesh.SamplePosition(target, out UnityEngine.AI.NavMeshHit hit, 1.5f, UnityEngine.AI.NavMesh.AllAreas))
                target.y = hit.position.y;
            _apparition.transform.position = target;
            Vector3 toPlayer = _source.transform.position - target;
            toPlayer.y = 0f;
            // The apparition turns only about the vertical axis to face the player; the small
            // threshold skips a zero-length look direction.
            if (toPlayer.sqrMagnitude > .01f) _apparition.transform.rotation = Quaternion.LookRotation(toPlayer);
        }

        #endregion

        #region Reflection Rendering

        void RenderMirror()
        {
            Vector3 normal = _filter.transform.TransformDirection(_axis).normalized;
            Vector3 point = _filter.transform.TransformPoint(_bounds.center);
            // The normal is flipped toward the viewer's side, and the plane is written as (n,
            // -n·p) for ReflectionMatrix.
            if (Vector3.Dot(_source.transform.position - point, normal) < 0f) normal = -normal;
            Matrix4x4 reflect = ReflectionMatrix(new Vector4(normal.x, normal.y, normal.z, -Vector3.Dot(normal, point)));
            _camera.CopyFrom(_source);
            _camera.enabled = false;
            _camera.targetTexture = _target;
            _camera.farClipPlane = Mathf.Min(_source.farClipPlane, 35f);
            // The mirror camera draws what the main camera drew, minus Unity's built-in Ignore
            // Raycast layer (2), plus the reflection-only layer.
            _camera.cullingMask = (_oldMask & ~(1 << 2)) | (1 << ReflectionLayer);
            // Post-multiplying by the reflection mirrors the world before the main view transform
            // is applied, and the camera position is moved to the mirrored eye.
            _camera.worldToCameraMatrix = _source.worldToCameraMatrix * reflect;
            _camera.transform.position = reflect.MultiplyPoint(_source.transform.position);
            // The oblique near plane lies on the mirror plane, pushed 6 mm along the normal, so
            // geometry behind the glass is clipped from the reflection.
            Vector3 pivot = _camera.worldToCameraMatrix.MultiplyPoint(point + normal * .006f);
            Vector3 clipNormal = _camera.worldToCameraMatrix.MultiplyVector(normal).normalized;
            Vector4 clip = new Vector4(clipNormal.x, clipNormal.y, clipNormal.z, -Vector3.Dot(pivot, clipNormal));
            _camera.projectionMatrix = _source.CalculateObliqueMatrix(clip);
            // The mirror is hidden while the reflection renders, and culling is inverted because
            // reflection flips triangle winding. The finally block restores both even if Render
            // throws.
            bool invert = GL.invertCulling, wasOff = _surface.forceRenderingOff;
            try
            {
                _surface.forceRenderingOff = true;
                GL.invertCulling = !invert;
                _camera.Render();
                // The shader receives the reflection camera's GPU view-projection so it can
                // project its pixels into the rendered texture.
                _material.SetMatrix("_ReflectionVP", GL.GetGPUProjectionMatrix(_camera.projectionMatrix, false) * _camera.worldToCameraMatrix);
            }
            finally
            {
                GL.invertCulling = invert;
                _surface.forceRenderingOff = wasOff;
            }
        }

        /// <summary>
        /// Builds the reflection across plane (a, b, c, d) with a unit normal. For y = 2, passed as
        /// (0, 1, 0, -2), m11 is -1 and m13 is 4, so a point at y = 3 maps to y = 1.
        /// </summary>
        static Matrix4x4 ReflectionMatrix(Vector4 p)
        {
            Matrix4x4 result = Matrix4x4.identity;
            result.m00 = 1f - 2f * p.x * p.x; result.m01 = -2f * p.x * p.y; result.m02 = -2f * p.x * p.z; result.m03 = -2f * p.w * p.x;
            result.m10 = -2f * p.y * p.x; result.m11 = 1f - 2f * p.y * p.y; result.m12 = -2f * p.y * p.z; result.m13 = -2f * p.w * p.y;
            result.m20 = -2f * p.z * p.x; result.m21 = -2f * p.z * p.y; result.m22 = 1f - 2f * p.z * p.z; result.m23 = -2f * p.w * p.z;
            return result;
        }

        #endregion

        #region Release

        void Release()
        {
            // The held visual is returned to its saved parent and local pose before anything else.
            // This runs even when no render resources exist.
            if (_displayPosed && _display != null)
            {
                _display.SetParent(_displayParent, false);
                _display.localPosition = _displayPosition;
                _display.localRotation = _displayRotation;
                _display.localScale = _displayScale;
            }
            if (_presentation != null) Object.Destroy(_presentation.gameObject);
            _presentation = null;
            _displayPosed = false;
            // Without a render texture nothing else was created, so the remaining cleanup is
            // skipped.
            if (_target == null) return;
            if (_surface != null && _original != null) _surface.sharedMaterials = _original;
            // Returning the saved mask makes layer 31 visible again to the main camera.
            if (_source != null) _source.cullingMask = _oldMask;
            if (_camera != null) Object.Destroy(_camera.gameObject);
            if (_apparition != null) { _apparition.SetActive(false); Object.Destroy(_apparition); }
            _target.Release();
            Object.Destroy(_target);
            if (_material != null) Object.Destroy(_material);
            _target = null; _camera = null; _apparition = null; _material = null;
        }

        /// <summary>
        /// OnDisable and OnDestroy both release; a second call finds nothing left to free.
        /// </summary>
        void OnDisable() => Release();
        void OnDestroy() => Release();

        #endregion
    }
}
