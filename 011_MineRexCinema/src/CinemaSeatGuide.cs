using System;
using UnityEngine;

namespace MineRex.Cinema
{
    // Guide lights along the aisle: a dim, short light of the aisle colour at each aisle lamp, so
    // the steps and the seat rows can be found in the dark hall.
    public sealed class CinemaSeatGuide : MonoBehaviour
    {
        public const string GuideName = "CinemaSeatGuideLight";
        private const float Intensity = 0.6f;
        private const float Range = 2.5f;

        public void Configure(Transform root, Color aisleColor)
        {
            foreach (var marked in root.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (!marked.name.StartsWith("AisleLight_", StringComparison.Ordinal)) continue;
                var guide = new GameObject(GuideName).AddComponent<Light>();
                guide.transform.SetParent(transform, false);
                // Just above the lamp, so the light falls on the step it marks.
                guide.transform.position = marked.bounds.center + Vector3.up * 0.2f;
                guide.type = LightType.Point;
                guide.color = aisleColor;
                guide.intensity = Intensity;
                guide.range = Range;
                guide.shadows = LightShadows.None;
            }
        }
    }
}
