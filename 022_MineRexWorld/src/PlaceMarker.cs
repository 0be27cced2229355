/*
 * Marks a pack's place from afar. Each LateUpdate bobs the marker around its starting local
 * position, grows it with camera distance, shrinks it to zero scale near the camera, spins the
 * arrow and turns the label toward the camera. The arrow uses one downward-pointing pyramid mesh
 * built in code and shared by all markers.
 */
using TMPro;
using UnityEngine;

namespace MineRex.World
{
    // Маркер входа на место пака: всегда найден издалека, в упор — пропадает.
    public sealed class PlaceMarker : MonoBehaviour
    {
        [Tooltip("Ближе этого, м, маркер полностью скрыт")]
        [SerializeField, Min(0f)] private float _hideDistance = 8f;
        [Tooltip("Дальше этого, м, маркер виден полностью")]
        [SerializeField, Min(0f)] private float _showDistance = 16f;
        [Tooltip("На этом расстоянии, м, масштаб 1; дальше растёт")]
        [SerializeField, Min(1f)] private float _baseDistance = 20f;
        [SerializeField, Min(1f)] private float _maxScale = 4f;
        [Tooltip("Покачивание: высота, м, и скорость")]
        [SerializeField] private float _bobHeight = 0.4f;
        [SerializeField] private float _bobSpeed = 1.6f;
        [Tooltip("Вращение стрелки, град/с")]
        [SerializeField] private float _spinSpeed = 60f;

        [SerializeField] private MeshFilter _arrow;
        [SerializeField] private TMP_Text _label;

        private static Mesh _pyramid;
        /// <summary>
        /// Local position captured in Awake. The bob offset is added to it every frame, so any
        /// other change to the local position is overwritten.
        /// </summary>
        private Vector3 _home;

        // Сборка маркера из кода: стрелка и подпись задаются снаружи.
        public void Configure(MeshFilter arrow, TMP_Text label)
        {
            _arrow = arrow;
            _label = label;
        }

        // 0 — маркер скрыт, 1 — виден полностью.
        public float VisibilityAt(float distance)
        {
            // Linear between the two distances. With 8 and 16 m, a camera at 12 m gives 0.5, at 8
            // m or closer gives 0, and at 16 m or farther gives 1.
            return Mathf.InverseLerp(_hideDistance, _showDistance, distance);
        }

        private void Awake()
        {
            _home = transform.localPosition;
            if (_arrow != null)
            {
                _arrow.sharedMesh = Pyramid();
            }
        }

        private void LateUpdate()
        {
            Camera cam = Camera.main;
            if (cam == null)
            {
                return;
            }

            // A sine bob of up to the bob height above and below the home position, driven by
            // global time so all markers with equal settings move in step.
            transform.localPosition =
                _home + Vector3.up * (Mathf.Sin(Time.time * _bobSpeed) * _bobHeight);

            Vector3 toCam = cam.transform.position - transform.position;
            float distance = toCam.magnitude;
            // Scale is distance over base distance, clamped to 1..max, times visibility. With a 20
            // m base and max 4: 40 m gives 2, 100 m gives 4, and 12 m gives 1 × 0.5 = 0.5.
            float visible = VisibilityAt(distance);

            // масштаб растёт с расстоянием — и исчезает вместе с невидимостью
            transform.localScale = Vector3.one
                * (Mathf.Clamp(distance / _baseDistance, 1f, _maxScale)
                * visible);
            if (_arrow != null)
            {
                _arrow.transform.Rotate(0f, _spinSpeed * Time.deltaTime, 0f, Space.Self);
            }

            // подпись смотрит на камеру
            if (_label != null)
            {
                // Only the horizontal direction is used, so the label turns about the vertical
                // axis and stays upright. The threshold skips the turn when the camera is almost
                // straight above or below, where that direction nears zero.
                Vector3 flat = new Vector3(toCam.x, 0f, toCam.z);
                if (flat.sqrMagnitude > 0.001f)
                {
                    // Forward points away from the camera, which is how TMP text must face to read
                    // correctly from the camera's side.
                    _label.transform.rotation = Quaternion.LookRotation(-flat);
                }
            }
        }

        // Четырёхгранная пирамида остриём вниз.
        private static Mesh Pyramid()
        {
            // Built once and cached statically; DontSave keeps it out of saved scenes.
            if (_pyramid != null)
            {
                return _pyramid;
            }

            Vector3 apex = Vector3.zero;
            Vector3 a = new Vector3(-0.5f, 1f, -0.5f);
            Vector3 b = new Vector3(0.5f, 1f, -0.5f);
            Vector3 c = new Vector3(0.5f, 1f, 0.5f);
            Vector3 d = new Vector3(-0.5f, 1f, 0.5f);
            // Four side triangles and two base triangles, each with its own vertices so
            // RecalculateNormals gives flat faces. With the apex at the origin and the base at
            // height 1, the point faces down.
            Vector3[] verts = { apex, a, b, apex, b, c, apex, c, d, apex, d, a, a, c, b, a, d, c };
            int[] tris = new int[verts.Length];
            for (int i = 0; i < tris.Length; i++)
            {
                tris[i] = i;
            }

            _pyramid = new Mesh { name = "PlaceMarkerArrow", vertices = verts, triangles = tris };
            _pyramid.hideFlags = HideFlags.DontSave;
            _pyramid.RecalculateNormals();
            _pyramid.RecalculateBounds();
            return _pyramid;
        }
    }
}
