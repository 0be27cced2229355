/*
 * Draws a star field as one mesh of small quads on a sphere of radius 4000, built from a fixed
 * seed so every run gets the same sky. Create builds the object with its material at zero alpha
 * and its renderer hidden. Each Apply call sets the opacity, toggles the renderer and sets the
 * rotation from the hour, and LateUpdate keeps the sphere centred on the main camera. Mesh and
 * material are created here and destroyed with the component.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace MineRex.World
{
    // Звёзды на ночном небе: сфера из квадов вокруг камеры, вращается по часу
    // суток вокруг наклонённого полюса; при малой прозрачности выключается.
    public sealed class SkyStars : MonoBehaviour
    {
        /// <summary>
        /// 1400 stars use 5600 vertices, within the 16-bit index format set on the mesh; at four
        /// vertices per star, at most 16384 stars fit.
        /// </summary>
        private const int Count = 1400;
        private const float Radius = 4000f;
        private const int Seed = 7;

        // Наклон полюса мира, град.
        private const float TiltDegrees = 40f;

        private MeshRenderer _renderer;
        private Material _material;
        private Mesh _mesh;
        private float _alpha;

        public bool Visible => _renderer != null && _renderer.enabled;
        public float Alpha => _alpha;
        public int StarCount => Count;

        public static SkyStars Create(Transform parent)
        {
            // Returns null without creating anything when the shader cannot be found, so callers
            // must allow for a null result.
            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null)
            {
                return null;
            }

            GameObject go = new GameObject("SkyStars");
            go.transform.SetParent(parent, false);
            go.hideFlags = HideFlags.DontSave;
            SkyStars stars = go.AddComponent<SkyStars>();
            stars.Build(shader);
            return stars;
        }

        private void Build(Shader shader)
        {
            _mesh = BuildMesh();
            _material = new Material(shader) { name = "SkyStars" };
            _material.color = new Color(1f, 1f, 1f, 0f);

            gameObject.AddComponent<MeshFilter>().sharedMesh = _mesh;
            _renderer = gameObject.AddComponent<MeshRenderer>();
            _renderer.sharedMaterial = _material;
            _renderer.shadowCastingMode = ShadowCastingMode.Off;
            _renderer.receiveShadows = false;
            // Stays hidden until Apply gives an opacity above 0.01.
            _renderer.enabled = false;
        }

        public void Apply(float alpha, float hour)
        {
            // Alpha is stored even when there is no renderer, so the Alpha property always reports
            // the last requested value.
            _alpha = Mathf.Clamp01(alpha);
            if (_renderer == null)
            {
                return;
            }

            _renderer.enabled = _alpha > 0.01f;
            // The material alpha scales the per-vertex star colours, so the whole field fades
            // together.
            _material.color = new Color(1f, 1f, 1f, _alpha);

            Vector3 pole = Quaternion.Euler(-TiltDegrees, 0f, 0f) * Vector3.up;
            // The rotation is set outright rather than added, so the same hour always gives the
            // same sky. For example, hour 6 turns the field 90° about a pole tilted 40° from
            // vertical.
            transform.rotation = Quaternion.AngleAxis(hour / 24f * 360f, pole);
        }

        private void LateUpdate()
        {
            Camera cam = Camera.main;
            if (cam != null)
            {
                // Only the position follows the camera, so the stars stay at a fixed distance and
                // do not turn with the view.
                transform.position = cam.transform.position;
            }
        }

        private void OnDestroy()
        {
            if (_mesh != null)
            {
                Destroy(_mesh);
            }

            if (_material != null)
            {
                Destroy(_material);
            }
        }

        private static Mesh BuildMesh()
        {
            var rng = new System.Random(Seed);
            var vertices = new Vector3[Count * 4];
            var colors = new Color[Count * 4];
            var triangles = new int[Count * 6];

            for (int i = 0; i < Count; i++)
            {
                // равномерно по сфере
                float z = (float)(rng.NextDouble() * 2d - 1d);
                // A uniform height combined with a uniform longitude spreads points evenly,
                // because equal height bands of a sphere have equal area. r is the ring radius at
                // that height.
                float lon = (float)(rng.NextDouble() * Mathf.PI * 2d);
                float r = Mathf.Sqrt(1f - z * z);
                Vector3 dir = new Vector3(Mathf.Cos(lon) * r, z, Mathf.Sin(lon) * r);

                // квад, касательный к сфере, случайного размера
                Vector3 tangent = Vector3.Cross(Vector3.up, dir);
                // Near the poles dir is almost parallel to up and the cross product vanishes, so a
                // fixed axis is used instead.
                tangent = tangent.sqrMagnitude < 0.0001f ? Vector3.right : tangent.normalized;
                Vector3 bitangent = Vector3.Cross(dir, tangent);
                // Half-size ranges from 2.86 to 8.58 units at radius 4000.
                float half = 5.2f * (0.55f + (float)rng.NextDouble() * 1.1f);

                // Brightness runs from 0.35 to 1, skewed toward dim by the 2.2 power. Warmth 1
                // gives neutral white; warmth 0 trims red and green to 0.85 and 0.9 for a bluish
                // tint.
                float magnitude = 0.35f + Mathf.Pow((float)rng.NextDouble(), 2.2f) * 0.65f;
                float warmth = (float)rng.NextDouble();
                Color color = new Color(
                    magnitude * (0.85f + 0.15f * warmth),
                    magnitude * (0.90f + 0.10f * warmth),
                    magnitude, 1f);

                Vector3 center = dir * Radius;
                int v = i * 4;
                vertices[v] = center - tangent * half - bitangent * half;
                vertices[v + 1] = center + tangent * half - bitangent * half;
                vertices[v + 2] = center + tangent * half + bitangent * half;
                vertices[v + 3] = center - tangent * half + bitangent * half;
                colors[v] = colors[v + 1] = colors[v + 2] = colors[v + 3] = color;

                int t = i * 6;
                // The order 0, 2, 1 and 0, 3, 2 winds each quad so its front faces the sphere's
                // centre, where the camera sits.
                triangles[t] = v;
                triangles[t + 1] = v + 2;
                triangles[t + 2] = v + 1;
                triangles[t + 3] = v;
                triangles[t + 4] = v + 3;
                triangles[t + 5] = v + 2;
            }

            // Bounds are set explicitly to a cube 2.2 radii across around the origin, which
            // encloses every quad.
            var mesh = new Mesh
            {
                name = "SkyStars",
                indexFormat = IndexFormat.UInt16,
                vertices = vertices,
                colors = colors,
                triangles = triangles,
                bounds = new Bounds(Vector3.zero, Vector3.one * Radius * 2.2f)
            };
            return mesh;
        }
    }
}
