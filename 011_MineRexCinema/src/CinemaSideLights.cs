/*
 * Sets up the hall's decorative lighting in one pass over the root's mesh renderers, picked out by
 * name prefix. Aisle lamps only glow. Each wall sconce glows and also gets its own point light,
 * moved off the wall, unless an earlier sconce centre lies within 0.5 units. If any sconce was
 * found, two fill lights and a CinemaSeatGuide are added. The material copies made for the glow
 * belong to this component and are destroyed with it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MineRex.Cinema
{
    // Decorative lighting for the cinema hall. Turns on the glow of the marked wall
    // sconces and aisle lamps, adds a light for each sconce and fill lights over the
    // seats.
    public sealed class CinemaSideLights : MonoBehaviour
    {
        public const string LampName = "CinemaSideLight";
        private const string SconcePrefix = "WallSconce_";

        private readonly List<Material> _materials = new();
        private bool _configured;

        // Runs only once.
        public void Configure(Transform root, CinemaConfig config)
        {
            // The flag is set before any work, so a repeat call does nothing. A null config
            // returns before the flag is set, so a later call can still run.
            if (_configured || config == null) return;
            _configured = true;

            var sconceSpots = new List<Vector3>();
            var hasSeats = false;

            // The true argument includes inactive children, so hidden sconces and lamps are set up
            // as well.
            foreach (var marked in root.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (marked.name.StartsWith("AisleLight_", StringComparison.Ordinal))
                {
                    MakeEmissive(marked, config.AisleLightColor * config.AisleLightEmission);
                    continue;
                }
                if (!marked.name.StartsWith(SconcePrefix, StringComparison.Ordinal)) continue;

                hasSeats = true;
                var centre = marked.bounds.center;
                // A sconce whose centre is within 0.5 units of an earlier one gets the glow but no
                // extra light, so meshes stacked at one spot share a single light.
                var duplicate = sconceSpots.Exists(p => Vector3.Distance(p, centre) < 0.5f);
                if (!duplicate)
                {
                    sconceSpots.Add(centre);
                    // Throw the light into the hall, off the side wall.
                    var local = root.InverseTransformPoint(centre);
                    // The sign of local x tells which side wall the sconce is on. For example,
                    // local x = 4 gives -root.right, back toward the centre line, and the light
                    // sits 0.35 units that way. At x = 0 Mathf.Sign returns 1, so the light also
                    // goes toward -right.
                    var inward = root.right * -Mathf.Sign(local.x);
                    var wallLight = new GameObject(LampName).AddComponent<Light>();
                    wallLight.transform.SetParent(transform, false);
                    wallLight.transform.position = centre + inward * 0.35f;
                    wallLight.type = LightType.Point;
                    wallLight.color = config.SideLightColor;
                    wallLight.intensity = config.SideLightIntensity;
                    wallLight.range = config.SideLightRange;
                    wallLight.shadows = LightShadows.None;
                }
                MakeEmissive(marked, config.SideLightColor * config.SideLightEmission);
            }

            if (!hasSeats) return;

            // One unshadowed fill light above the seats on each side.
            foreach (var z in new[] { -12f, 12f })
            {
                var fill = new GameObject("CinemaSeatFill").AddComponent<Light>();
                fill.transform.SetParent(transform, false);
                // The offsets are in root space, so the fill lights follow the hall's position and
                // rotation.
                fill.transform.position = root.TransformPoint(new Vector3(z, 7f, 4f));
                fill.type = LightType.Point;
                fill.color = new Color(0.70f, 0.78f, 1f);
                fill.intensity = config.SeatFillIntensity;
                fill.range = config.SeatFillRange;
                fill.shadows = LightShadows.None;
            }

            var guide = gameObject.AddComponent<CinemaSeatGuide>();
            guide.Configure(root, config.AisleLightColor);
        }

        // Gives the renderer its own material copies, so the emission does not reach
        // other renderers that share the same materials.
        private void MakeEmissive(Renderer renderer, Color emission)
        {
            var materials = renderer.sharedMaterials;
            for (var i = 0; i < materials.Length; i++)
            {
                if (materials[i] == null) continue;
                // Copying the source material keeps the shared asset's own emission unchanged.
                var lit = new Material(materials[i]);
                lit.EnableKeyword("_EMISSION");
                lit.SetColor("_EmissionColor", emission);
                materials[i] = lit;
                _materials.Add(lit);
            }
            // sharedMaterials hands back an array copy, so the edited array has to be assigned
            // back before the renderer uses the new materials.
            renderer.sharedMaterials = materials;
        }

        /// <summary>
        /// Only the copies made in MakeEmissive are destroyed; the original shared materials are
        /// left alone.
        /// </summary>
        private void OnDestroy()
        {
            foreach (var material in _materials)
                if (material != null) Destroy(material);
        }
    }
}
