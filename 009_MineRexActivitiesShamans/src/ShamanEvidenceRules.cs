namespace MineRex.Activities.Shamans
{
    /// <summary>
    /// Чистая логика улик: какой инструмент открывает какую улику.
    /// </summary>
    public static class ShamanEvidenceRules
    {
        public const int MessThreshold = 2;

        public static string ToolFor(ShamanEvidence evidence)
        {
            switch (evidence)
            {
                case ShamanEvidence.Footprints: return "flour";
                case ShamanEvidence.Chime: return "bell";
                case ShamanEvidence.Reflection: return "mirror";
                case ShamanEvidence.Smoke: return "incense";
                // Cold and any other value map to null, meaning no tool reveals it.
                default: return null; // Холод: обнаруживается сам, без инструмента.
            }
        }

        /// <summary>Открывает ли этот инструмент эту улику.</summary>
        public static bool Reveals(ShamanEvidence evidence, string tool)
        {
            var needed = ToolFor(evidence);
            // The null check keeps a null tool from matching Cold's null.
            return needed != null && needed == tool;
        }

        public static bool RevealedByPresence(ShamanEvidence evidence) => evidence == ShamanEvidence.Cold;
    }
}
