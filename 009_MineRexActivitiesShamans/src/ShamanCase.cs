using System.Collections.Generic;
using Newtonsoft.Json;

namespace MineRex.Activities.Shamans
{
    /// <summary>
    /// Дело — один случай из пака.
    /// </summary>
    public sealed class ShamanCase
    {
        /// <summary>Кто может оказаться в деле: один из этих духов выбирается при раскладке.</summary>
        [JsonProperty("spirits")] public List<string> Spirits { get; set; } = new List<string>();
        /// <summary>
        /// Shown in the error from Generate when none of the listed spirits is in the pack.
        /// </summary>
        [JsonProperty("id")] public string Id { get; set; }
        /// <summary>Заглавие дела.</summary>
        [JsonProperty("title")] public string Title { get; set; }
        /// <summary>В какой локации дело (id). По умолчанию aal.</summary>
        [JsonProperty("location")] public string Location { get; set; } = "aal";
        /// <summary>Короткий заход.</summary>
        [JsonProperty("intro")] public string Intro { get; set; }
        /// <summary>Есть ли в деле одержимый игрок.</summary>
        [JsonProperty("possessed")] public bool Possessed { get; set; }
        /// <summary>Дух набирает злость без повода.</summary>
        [JsonProperty("angerPerMinute")] public float AngerPerMinute { get; set; } = 5f;
        /// <summary>Мягкий предел времени, минуты.</summary>
        [JsonProperty("timeLimitMinutes")] public float TimeLimitMinutes { get; set; } = 20f;
        [JsonProperty("messCount")] public int MessCount { get; set; } = 6;
        [JsonProperty("dread")] public int Dread { get; set; } = 2;
    }

    /// <summary>
    /// Раскладка дела: какой дух выбран, где его логово, где лежат улики и кто одержим.
    /// </summary>
    public sealed class ShamanCaseSetup
    {
        public string SpiritId { get; private set; }
        public int LairAnchor { get; private set; }
        /// <summary>
        /// -1 means nobody is possessed. It stays -1 if the case has no possessed player or there
        /// are too few players.
        /// </summary>
        public int PossessedIndex { get; private set; } = -1;
        public IReadOnlyDictionary<ShamanEvidence, int> EvidenceAnchors => _evidenceAnchors;
        readonly Dictionary<ShamanEvidence, int> _evidenceAnchors = new Dictionary<ShamanEvidence, int>();

        /// <summary>Одержимый назначается только при стольких игроках и больше.</summary>
        public const int MinPlayersForPossessed = 3;

        /// <summary>
        /// Раскладывает одно дело по паку: случайный дух из дела, логово и точки улик.
        /// Холод и отражение всегда в логове, остальные улики — в случайных точках.
        /// </summary>
        public static ShamanCaseSetup Generate(ShamanPack pack, ShamanCase shamanCase, int seed, int anchorCount, int players, out string error)
        {
            error = null;
            // Every anchor is drawn from [0, anchorCount). A location with no anchors gets an
            // error instead of a setup pointing at anchor 0.
            if (anchorCount <= 0) { error = "в локации нет точек для улик"; return null; }

            // Spirit names missing from the pack are skipped silently. The case fails only if none
            // of them resolve.
            var candidates = new List<SpiritDefinition>();
            foreach (var name in shamanCase.Spirits)
            {
                var candidate = pack.FindSpirit(name);
                if (candidate != null) candidates.Add(candidate);
            }
            if (candidates.Count == 0) { error = $"в деле «{shamanCase.Id}» нет существующих духов"; return null; }

            // The same seed and inputs always give the same setup. Draws happen in a fixed order:
            // the spirit, then the lair, then one per evidence other than Cold or Reflection in
            // spirit.Evidence order, then the possessed player. Reordering them changes every
            // layout for a given seed.
            var rng = new System.Random(seed);
            var spirit = candidates[rng.Next(candidates.Count)];

            var setup = new ShamanCaseSetup { SpiritId = spirit.Id, LairAnchor = rng.Next(anchorCount) };
            // Unparseable evidence tokens are skipped. A duplicate token overwrites the earlier
            // anchor but still uses up a draw.
            foreach (var token in spirit.Evidence)
                if (ShamanIds.TryParseEvidence(token, out var evidence))
                    setup._evidenceAnchors[evidence] = evidence == ShamanEvidence.Cold || evidence == ShamanEvidence.Reflection
                        ? setup.LairAnchor : rng.Next(anchorCount);

            // With fewer than 3 players nobody is possessed, even in a case that asks for it.
            if (shamanCase.Possessed && players >= MinPlayersForPossessed)
                setup.PossessedIndex = rng.Next(players);

            return setup;
        }
    }
}
