/*
 * Holds the string identifiers the activity uses for evidence, tools, ritual steps, locations and
 * spirit actions, and converts between those strings and the enums. Lookups are ordinal, so
 * matching is exact and case-sensitive. A null name is treated as an empty string, which matches
 * no key.
 */
using System;
using System.Collections.Generic;

namespace MineRex.Activities.Shamans
{
    public static class ShamanIds
    {
        public const string Cold = "cold";
        public const string Footprints = "footprints";
        public const string Chime = "chime";
        public const string Reflection = "reflection";
        public const string Smoke = "smoke";
        public const string Mess = "mess";

        public const string Flour = "flour";
        public const string Bell = "bell";
        public const string Mirror = "mirror";
        public const string Incense = "incense";
        public const string Drum = "drum";

        public const string DefaultLocation = "aal";
        public const string LocationScenePrefix = "ShamanLocation_";
        /// <summary>
        /// The first entry is the default location id, so the list always includes the fallback
        /// that LocationScene uses.
        /// </summary>
        public static readonly string[] AllLocations = { DefaultLocation, "kyzyl-house", "taiga-winter", "por-bazhyn", "por-bazhyn-2" };
        public const string OfficeScene = "ShamanOffice";
        public const string StepOffering = "offering";
        public const string StepSound = "sound";
        public const string StepIncense = "incense";
        public const string StepSilence = "silence";

        /// <summary>
        /// Ordinal comparison means "Creak" or " creak" fail to parse; only the exact lowercase
        /// keys map to actions.
        /// </summary>
        private static readonly Dictionary<string, SpiritAction> ActionByName = new Dictionary<string, SpiritAction>(StringComparer.Ordinal)
        {
            { "creak", SpiritAction.Creak },
            { "nudge", SpiritAction.Nudge },
            { "whistle", SpiritAction.Whistle },
            { "hide", SpiritAction.Hide },
            { "throw-light", SpiritAction.ThrowLight },
            { "lights-out", SpiritAction.LightsOut },
            { "throw-heavy", SpiritAction.ThrowHeavy },
            { "push-player", SpiritAction.PushPlayer },
            { "spoil-rite", SpiritAction.SpoilRite }
        };

        public static readonly string[] AllEvidence = { Cold, Footprints, Chime, Reflection, Smoke, Mess };
        public static readonly string[] AllTools = { Flour, Bell, Mirror, Incense, Drum };
        public static readonly string[] AllSteps = { StepOffering, StepSound, StepIncense, StepSilence };
        /// <summary>
        /// Both sound tools also appear in AllTools, so IsTool accepts them.
        /// </summary>
        public static readonly string[] SoundTools = { Drum, Bell };

        private static readonly Dictionary<string, ShamanEvidence> EvidenceByName = new Dictionary<string, ShamanEvidence>(StringComparer.Ordinal)
        {
            { Cold, ShamanEvidence.Cold },
            { Footprints, ShamanEvidence.Footprints },
            { Chime, ShamanEvidence.Chime },
            { Reflection, ShamanEvidence.Reflection },
            { Smoke, ShamanEvidence.Smoke },
            { Mess, ShamanEvidence.Mess }
        };

        /// <summary>
        /// An empty or null id falls back to the default: null gives "ShamanLocation_aal", and
        /// "kyzyl-house" gives "ShamanLocation_kyzyl-house".
        /// </summary>
        public static string LocationScene(string locationId) =>
            LocationScenePrefix + (string.IsNullOrEmpty(locationId) ? DefaultLocation : locationId);
        /// <summary>
        /// Exposes exactly the names TryParseAction accepts.
        /// </summary>
        public static IEnumerable<string> AllActions => ActionByName.Keys;

        /// <summary>
        /// Null is replaced by an empty string so TryGetValue does not throw; the empty key is
        /// absent, so the result is false with action at its default.
        /// </summary>
        public static bool TryParseAction(string name, out SpiritAction action) => ActionByName.TryGetValue(name ?? string.Empty, out action);
        public static bool TryParseEvidence(string name, out ShamanEvidence evidence) => EvidenceByName.TryGetValue(name ?? string.Empty, out evidence);

        /// <summary>
        /// This is a linear reverse search over the six pairs. An enum value with no entry yields
        /// an empty string rather than throwing.
        /// </summary>
        public static string NameOf(ShamanEvidence evidence)
        {
            foreach (var pair in EvidenceByName)
                if (pair.Value == evidence) return pair.Key;
            return string.Empty;
        }

        /// <summary>
        /// Array.IndexOf uses default string equality, so these checks are exact and
        /// case-sensitive; null is simply not found.
        /// </summary>
        public static bool IsTool(string name) => Array.IndexOf(AllTools, name) >= 0;
        public static bool IsStep(string name) => Array.IndexOf(AllSteps, name) >= 0;
    }
}
