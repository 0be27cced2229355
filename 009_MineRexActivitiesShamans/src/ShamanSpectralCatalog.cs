/*
 * An asset that holds the intrusion materials and one ghost prefab per ShamanGhostKind. KindFor
 * maps a spirit name to a kind, and Ghost looks up that kind's prefab by its underlying enum
 * value.
 */
using UnityEngine;

namespace MineRex.Activities.Shamans
{
    // The shapes and materials of an intrusion.
    public sealed class ShamanSpectralCatalog : ScriptableObject
    {
        public Material Smoke;
        public Material Powder;
        public Material Sole;
        public Material Spark;
        public Material Mirror;

        // One per ShamanGhostKind.
        public GameObject[] Ghosts = new GameObject[4];

        public GameObject Ghost(ShamanGhostKind kind)
        {
            // Returns null when the array is missing or too short for the kind, instead of
            // throwing.
            return Ghosts == null || (byte)kind >= Ghosts.Length ? null : Ghosts[(int)kind];
        }

        // Which shape a ghost is, by its spirit.
        public static ShamanGhostKind KindFor(string spirit)
        {
            // Unrecognised names, and also null, fall to Ashen. "jealous" and "joker" share
            // Whisper.
            switch (spirit)
            {
                case "glutton": return ShamanGhostKind.Warden;
                case "draft":   return ShamanGhostKind.Frost;
                case "jealous": return ShamanGhostKind.Whisper;
                case "joker":   return ShamanGhostKind.Whisper;
                default:        return ShamanGhostKind.Ashen;
            }
        }
    }
}
