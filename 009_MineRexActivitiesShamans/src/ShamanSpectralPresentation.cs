/*
 * Builds short-lived visual effects for spirit evidence and rite cues entirely in code: looping
 * billboard smoke, one-shot particle bursts, expanding rings, and footprint and flour meshes that
 * sit on the floor. Smoke is the shared particle factory that Evidence and Burst call and then
 * adjust. The chime evidence and bursts for cues 2 and 3 also spawn a ring through Wave, which
 * hands its growth and fade to ShamanSpectralWave. Footprints drop every quad corner onto the
 * ground through Floor, then bake the quads into meshes through Surface, which attaches
 * ShamanSpectralMeshOwner so each generated mesh is destroyed with its object. Bursts and rings
 * destroy themselves on a timer, while Evidence returns its root for the caller to keep or
 * destroy.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace MineRex.Activities.Shamans
{
    public static class ShamanSpectralEffects
    {
        /// <summary>
        /// Returns a playing, looping particle system on a new object called name, attached to
        /// parent without keeping its world position when parent is given. Rate is particles per
        /// second, size is the largest start size (the smallest is 30% of it), and maximum caps the
        /// number of live particles.
        /// </summary>
        public static ParticleSystem Smoke(string name, Transform parent, Material material, Color color, float rate, float size, int maximum = 48)
        {
            var owner = new GameObject(name);
            if (parent != null)
            {
                owner.transform.SetParent(parent, false);
            }

            var system = owner.AddComponent<ParticleSystem>();
            // The fresh system is halted and cleared before configuration, so the Play at the end
            // starts from empty with the final settings.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = system.main;
            main.loop = true;
            main.playOnAwake = false;
            main.maxParticles = maximum;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 2.4f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.06f, 0.19f);
            main.startSize = new ParticleSystem.MinMaxCurve(size * 0.3f, size);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            // World space leaves emitted puffs behind when the parent moves, instead of dragging
            // them along with it.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startColor = color;

            var emission = system.emission;
            emission.rateOverTime = rate;
            var shape = system.shape;
            // A narrow cone (15° spread, 3.5 cm base) emits along the object's local forward axis,
            // so callers rotate the object to aim it.
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 15f;
            shape.radius = 0.035f;

            var noise = system.noise;
            noise.enabled = true;
            noise.strength = 0.13f;
            noise.frequency = 0.6f;
            noise.scrollSpeed = 0.2f;
            noise.octaveCount = 2;

            var sizeOverLifetime = system.sizeOverLifetime;
            sizeOverLifetime.enabled = true;
            // Each particle starts at 15% of its start size, reaches 70% at a quarter of its life
            // and full size at 80%, then eases back to 90% at death.
            sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(
                1f,
                new AnimationCurve(
                    new Keyframe(0f, 0.15f),
                    new Keyframe(0.25f, 0.7f),
                    new Keyframe(0.8f, 1f),
                    new Keyframe(1f, 0.9f)));
            var fade = system.colorOverLifetime;
            fade.enabled = true;
            var gradient = new Gradient();
            // Alpha fades in to 0.65 by 20% of the lifetime, thins to 0.25 by 65% and reaches 0 at
            // death. It multiplies the start colour's alpha, so a colour with 0.5 alpha peaks near
            // 0.33.
            gradient.SetKeys(
                new[]
                {
                    new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f),
                },
                new[]
                {
                    new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.65f, 0.2f),
                    new GradientAlphaKey(0.25f, 0.65f), new GradientAlphaKey(0f, 1f),
                });
            fade.color = gradient;

            var renderer = system.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            system.Play();
            return system;
        }

        /// <summary>
        /// Creates a named root for one kind of evidence at position and fills it. Reflection and
        /// Mess add nothing, so for those the root comes back empty.
        /// </summary>
        public static GameObject Evidence(ShamanSpectralCatalog catalog, ShamanEvidence evidence, Vector3 position)
        {
            var root = new GameObject("SpectralEvidence_" + evidence);
            if (evidence == ShamanEvidence.Footprints)
            {
                // Footprints position the root themselves, on the floor found under position.
                BuildFootprints(root, catalog, position);
            }
            else if (evidence == ShamanEvidence.Smoke)
            {
                root.transform.position = position;
                var smoke = Smoke(
                    "EvidenceSmoke",
                    root.transform,
                    catalog.Smoke,
                    new Color(0.65f, 0.76f, 0.82f, 0.5f),
                    12f,
                    0.4f);
                // Rotating −90° about X turns the cone's local forward axis to world up, so the
                // smoke rises.
                smoke.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);
            }
            else if (evidence == ShamanEvidence.Cold)
            {
                root.transform.position = position;
                var cold = Smoke(
                    "ColdVapour",
                    root.transform,
                    catalog.Smoke,
                    new Color(0.55f, 0.8f, 0.95f, 0.3f),
                    8f,
                    0.5f,
                    32);
                // Cold vapour swaps the narrow cone for a sphere of radius 0.35, so it spreads
                // outward around the point rather than forming a column.
                var shape = cold.shape;
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius = 0.35f;
            }
            else if (evidence == ShamanEvidence.Chime)
            {
                // The chime ring is a separate object at position, not a child of root, and
                // removes itself after about a second.
                Wave(catalog, position, new Color(0.55f, 0.8f, 1f, 0.4f), 0.9f);
            }
            return root;
        }

        /// <summary>
        /// Plays a one-shot burst at position. Cue 3 uses the spark material in a warm tone, cue 2
        /// is a larger and faster pale-blue burst of 48 particles, and any other cue is a small,
        /// faint burst of 28. A null catalog makes the call do nothing.
        /// </summary>
        public static void Burst(ShamanSpectralCatalog catalog, Vector3 position, byte cue)
        {
            if (catalog == null)
            {
                return;
            }
            var color = cue == 3 ? new Color(0.9f, 0.7f, 0.32f, 0.7f)
                : cue == 2 ? new Color(0.72f, 0.83f, 1f, 0.65f)
                : new Color(0.7f, 0.85f, 1f, 0.4f);
            // A rate of 0 turns off continuous emission, so only the burst set below emits. With
            // no parent, the object sits at the scene root until its timed destruction.
            var particles = Smoke(
                "SpectralBurst_" + cue,
                null,
                cue == 3 ? catalog.Spark : catalog.Smoke,
                color,
                0f,
                cue == 2 ? 0.75f : 0.35f,
                64);
            particles.transform.position = position;
            var main = particles.main;
            main.loop = false;
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.3f, cue == 2 ? 1.3f : 0.6f);
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.8f);
            var shape = particles.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.15f;
            var emission = particles.emission;
            emission.SetBursts(
                new[]
                {
                    new ParticleSystem.Burst(0f, (short)(cue == 2 ? 48 : 28)),
                });
            // Smoke left the system playing, so it is restarted here to begin from time zero,
            // which makes the burst at 0 s fire with the settings above.
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            particles.Play();
            // Three seconds outlasts the longest particle lifetime of 1.8 s.
            UnityEngine.Object.Destroy(particles.gameObject, 3f);

            if (cue == 2 || cue == 3)
            {
                Wave(catalog, position, color, 1.1f);
            }
        }

        /// <summary>
        /// Spawns a ring at position that ShamanSpectralWave grows and fades over the given
        /// seconds. The object is destroyed 0.1 s after the fade ends.
        /// </summary>
        private static void Wave(ShamanSpectralCatalog catalog, Vector3 position, Color color, float seconds)
        {
            var waveOwner = new GameObject("SpectralSmokeWave");
            waveOwner.transform.position = position;
            var line = waveOwner.AddComponent<LineRenderer>();
            line.sharedMaterial = catalog.Spark;
            line.loop = true;
            // Points are local, so the ring grows with the transform scale that ShamanSpectralWave
            // drives.
            line.useWorldSpace = false;
            line.positionCount = 48;
            line.widthMultiplier = 0.045f;
            line.startColor = line.endColor = color;
            // The 48 points lie on a unit circle in XZ, with y set to 0.12·sin, which tilts the
            // ring about 7° around the X axis. The loop flag closes it.
            for (var segment = 0; segment < 48; segment++)
            {
                var angle = segment * Mathf.PI * 2f / 48f;
                line.SetPosition(
                    segment,
                    new Vector3(Mathf.Cos(angle), Mathf.Sin(angle) * 0.12f, Mathf.Sin(angle)));
            }
            var wave = waveOwner.AddComponent<ShamanSpectralWave>();
            // Configure runs in the same frame as AddComponent, before the component's first
            // Update, which needs the line and a non-zero duration.
            wave.Configure(line, color, seconds);
            UnityEngine.Object.Destroy(waveOwner, seconds + 0.1f);
        }

        /// <summary>
        /// Drops position onto ground in two steps. First it takes the height of the nearest
        /// NavMesh point within 2 units. Then it casts a ray from 0.25 above down to 0.5 below and
        /// takes the nearest qualifying surface. Each step changes the result only when it finds
        /// something.
        /// </summary>
        private static Vector3 Floor(Vector3 position)
        {
            if (NavMesh.SamplePosition(position, out var sample, 2f, NavMesh.AllAreas))
            {
                position.y = sample.position.y;
            }
            // The mask leaves out layer 2, and trigger colliders are ignored.
            var hits = Physics.RaycastAll(
                position + Vector3.up * 0.25f,
                Vector3.down,
                0.75f,
                ~(1 << 2),
                QueryTriggerInteraction.Ignore);
            var lowest = float.PositiveInfinity;
            var result = position;
            foreach (var hit in hits)
            {
                // Hits on rigidbodies are skipped, and normal.y above 0.6 keeps only slopes under
                // about 53°. The closest qualifying hit wins, which is the highest surface in
                // reach.
                if (hit.rigidbody == null && hit.normal.y > 0.6f && hit.distance < lowest)
                {
                    lowest = hit.distance;
                    result = hit.point;
                }
            }
            return result;
        }

        /// <summary>
        /// Lays eight alternating footprints along a strip centred on the floor point, then a 0.85
        /// × 1.95 flour patch under them. The two become separate meshes on children of root.
        /// </summary>
        private static void BuildFootprints(GameObject root, ShamanSpectralCatalog catalog, Vector3 position)
        {
            position = Floor(position);
            root.transform.position = position;
            var vertices = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();
            var colors = new List<Color>();
            for (var step = 0; step < 8; step++)
            {
                // Steps alternate 0.13 left and right of centre and advance 0.19 along Z, from
                // −0.665 at step 0 to 0.665 at step 7.
                var forward = position + new Vector3(step % 2 == 0 ? -0.13f : 0.13f, 0f, (step - 3.5f) * 0.19f);
                // Odd steps mirror their UVs, so the same sole texture reads as the other foot.
                // The 0.018 lift keeps the soles above the flour quad, which is lifted 0.007.
                AddGroundQuad(vertices, uvs, triangles, colors, forward, 0.26f, 0.27f, step % 2 == 1, 0.018f, root.transform.position, Color.white);
            }
            Surface(root, "SoleImprints", vertices, uvs, triangles, colors, catalog.Sole);
            // The lists are reused for the second mesh, since Surface has already copied their
            // contents into the first.
            vertices.Clear(); uvs.Clear(); triangles.Clear(); colors.Clear();
            AddGroundQuad(vertices, uvs, triangles, colors, position, 0.85f, 1.95f, false, 0.007f, position, new Color(1f, 1f, 1f, 0.85f));
            Surface(root, "ScatteredFlour", vertices, uvs, triangles, colors, catalog.Powder);
        }

        /// <summary>
        /// Appends one quad centred at center. Each corner is dropped through Floor separately so
        /// the quad follows uneven ground, then lifted by lift and stored relative to origin, which
        /// must match the owning object's position.
        /// </summary>
        private static void AddGroundQuad(List<Vector3> verts, List<Vector2> uv, List<int> tris, List<Color> colors, Vector3 center, float width, float length, bool flip, float lift, Vector3 origin, Color color)
        {
            var start = verts.Count;
            var quad = new[] { new Vector3(-width * 0.5f, 0f, -length * 0.5f), new Vector3(width * 0.5f, 0f, -length * 0.5f), new Vector3(width * 0.5f, 0f, length * 0.5f), new Vector3(-width * 0.5f, 0f, length * 0.5f) };
            var coordinates = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) };
            for (var corner = 0; corner < 4; corner++)
            {
                verts.Add(Floor(center + quad[corner]) + Vector3.up * lift - origin);
                var u = coordinates[corner];
                if (flip) u.x = 1f - u.x;
                uv.Add(u);
                colors.Add(color);
            }
            // The winding 0-2-1 and 0-3-2 is clockwise seen from above, which Unity treats as
            // front-facing, so the quad faces up.
            tris.AddRange(new[] { start, start + 2, start + 1, start, start + 3, start + 2 });
        }

        /// <summary>
        /// Bakes the lists into a new mesh on a child of root with the given material. Normals are
        /// computed from the draped vertices.
        /// </summary>
        private static void Surface(GameObject root, string name, List<Vector3> verts, List<Vector2> uv, List<int> triangles, List<Color> colors, Material material)
        {
            var child = new GameObject(name);
            child.transform.SetParent(root.transform, false);
            var mesh = new Mesh { name = name };
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uv);
            mesh.SetColors(colors);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            child.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = child.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            // Meshes created in code are not freed when their object is destroyed, so the owner
            // component destroys this one along with its child.
            var owner = child.AddComponent<ShamanSpectralMeshOwner>();
            owner.Mesh = mesh;
        }
    }

    public sealed class ShamanSpectralMeshOwner : MonoBehaviour
    {
        public Mesh Mesh;

        private void OnDestroy()
        {
            if (Mesh != null)
            {
                Destroy(Mesh);
            }
        }
    }

    /// <summary>
    /// Grows and fades a LineRenderer ring over a set duration. Configure must be called before the
    /// first Update.
    /// </summary>
    public sealed class ShamanSpectralWave : MonoBehaviour
    {
        private LineRenderer _line;
        private Color _color;
        private float _age;
        private float _seconds;

        public void Configure(LineRenderer line, Color color, float seconds)
        {
            _line = line;
            _color = color;
            _seconds = seconds;
        }

        /// <summary>
        /// Progress runs from 0 to 1 over the duration and then holds at 1. Scale grows from 0.15
        /// to 2.2, alpha falls to zero, and width thins from 0.09 to 0.015. At 0.55 s into a 1.1 s
        /// ring, that gives scale 1.175 and half the alpha.
        /// </summary>
        private void Update()
        {
            _age += Time.deltaTime;
            var progress = Mathf.Clamp01(_age / _seconds);
            transform.localScale = Vector3.one * Mathf.Lerp(0.15f, 2.2f, progress);
            var color = _color;
            color.a *= 1f - progress;
            _line.startColor = _line.endColor = color;
            _line.widthMultiplier = Mathf.Lerp(0.09f, 0.015f, progress);
        }
    }
}
