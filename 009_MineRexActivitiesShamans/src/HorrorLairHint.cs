/*
 * Builds a localized hint saying which way and roughly how far the lair lies from the van. Sector
 * supplies the direction and Band supplies the distance. Both indices are appended to localization
 * keys, so keys must exist for sectors 0 to 7 and bands 0 to 3.
 */
using MineRex.Core;
using UnityEngine;

namespace MineRex.Activities.Shamans
{
    public static class HorrorLairHint
    {
        public static readonly float[] BandEdges = { 12f, 25f, 45f };

        public static int Sector(Vector3 vanPosition, Vector3 vanForward, Vector3 lair)
        {
            // North is the van's backward direction flattened onto the ground plane. A degenerate
            // facing, or a lair directly at the van, gives sector 0.
            var north = -new Vector3(vanForward.x, 0f, vanForward.z);
            var toLair = new Vector3(lair.x - vanPosition.x, 0f, lair.z - vanPosition.z);
            if (north.sqrMagnitude < 0.0001f || toLair.sqrMagnitude < 0.0001f)
            {
                return 0;
            }

            var bearing = Mathf.Repeat(Vector3.SignedAngle(north, toLair, Vector3.up), 360f);
            // Bearings round to the nearest 45°, so 350° rounds to 8 and the modulo folds it back
            // to 0.
            return Mathf.RoundToInt(bearing / 45f) % 8;
        }

        /// <summary>
        /// Edges are exclusive upper bounds. A distance of 30 passes 12 and 25 but is under 45,
        /// giving band 2, while 45 or more gives 3.
        /// </summary>
        public static int Band(float distance)
        {
            for (var b = 0; b < BandEdges.Length; b++)
            {
                if (distance < BandEdges[b])
                {
                    return b;
                }
            }

            return BandEdges.Length;
        }

        public static string Text(Vector3 vanPosition, Vector3 vanForward, Vector3 lair)
        {
            var distance = Vector3.Distance(
                new Vector3(vanPosition.x, 0f, vanPosition.z),
                new Vector3(lair.x, 0f, lair.z));
            return Loc.T(
                "shaman.horror.hint_where",
                Loc.T("shaman.horror.dir." + Sector(vanPosition, vanForward, lair)),
                Loc.T("shaman.horror.band." + Band(distance)));
        }
    }
}
