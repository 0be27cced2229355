/*
 * Holds one spirit's definition as read from JSON under the lower-camel names given. The
 * collections and Horror start non-null, so missing keys leave their defaults rather than null.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MineRex.Activities.Shamans
{
    [Serializable]
    public sealed class SpiritDefinition
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("description")] public string Description { get; set; }
        /// <summary>
        /// SpiritBrain treats a null or empty value as no dislike, so disliked tools then cost no
        /// anger.
        /// </summary>
        [JsonProperty("dislikes")] public string Dislikes { get; set; }
        [JsonProperty("offering")] public string Offering { get; set; }
        [JsonProperty("messCategory")] public string MessCategory { get; set; }
        [JsonProperty("noiseSensitive")] public bool NoiseSensitive { get; set; }
        [JsonProperty("evidence")] public List<string> Evidence { get; set; } = new List<string>();
        [JsonProperty("favoriteActions")] public List<string> FavoriteActions { get; set; } = new List<string>();
        /// <summary>
        /// Actions named here get weight zero, overriding FavoriteActions.
        /// </summary>
        [JsonProperty("neverActions")] public List<string> NeverActions { get; set; } = new List<string>();
        [JsonProperty("horror")] public HorrorTraits Horror { get; set; } = new HorrorTraits();
        [JsonProperty("rite")] public List<RiteStep> Rite { get; set; } = new List<RiteStep>();
    }
}
