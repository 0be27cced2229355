using System.Collections.Generic;

namespace MineRex.Data
{
    /// <summary>Типы контента пака — те же папки, что в «Модах (Data.html)».</summary>
    public static class PackTypes
    {
        /// <summary>
        /// These values are also folder names under each source root.
        /// </summary>
        public const string Quiz = "quiz";
        public const string Shamans = "shamans";
        public const string Naadym = "naadym";
        public const string Props = "props";

        /// <summary>
        /// Exact, case-sensitive match, so "Quiz" is not a known type.
        /// </summary>
        public static bool IsKnown(string type)
        {
            foreach (string known in All)
                if (string.Equals(known, type, System.StringComparison.Ordinal)) return true;
            return false;
        }

        public static readonly IReadOnlyList<string> All = new[] { Quiz, Shamans, Naadym, Props };
    }

    /// <summary>
    /// props.json: что пак предлагает в окно подарка — табличку, картинку или звук.
    /// Лежит в type = props.
    /// </summary>
    public sealed class PropsPackData
    {
        /// <summary>
        /// This version only governs props.json, separately from the manifest.
        /// </summary>
        public const int SupportedFormatVersion = 1;

        /// <summary>Формат файла props.json, не путать с FormatVersion самого манифеста.</summary>
        [Newtonsoft.Json.JsonProperty("formatVersion")]
        public int FormatVersion { get; set; } = SupportedFormatVersion;

        /// <summary>Картинка подарка, путь внутри папки пака.</summary>
        [Newtonsoft.Json.JsonProperty("image")]
        public string Image { get; set; }

        /// <summary>Звук подарка, путь внутри папки пака.</summary>
        [Newtonsoft.Json.JsonProperty("sound")]
        public string Sound { get; set; }

        /// <summary>Подпись, чтобы подарок можно было называть вслух.</summary>
        [Newtonsoft.Json.JsonProperty("caption")]
        public string Caption { get; set; }

        /// <summary>Разбирает props.json, проверяет формат и что есть хоть один подарок.</summary>
        public static PropsPackData Parse(string json, System.Collections.Generic.List<string> errors)
        {
            PropsPackData data;
            try
            {
                data = Newtonsoft.Json.JsonConvert.DeserializeObject<PropsPackData>(json);
            }
            catch (Newtonsoft.Json.JsonException e)
            {
                errors.Add($"props.json: не JSON ({e.Message})");
                return null;
            }

            if (data == null)
            {
                errors.Add("props.json: пустой файл");
                return null;
            }
            if (data.FormatVersion > SupportedFormatVersion)
            {
                errors.Add($"props.json: формат версии {data.FormatVersion} новее, чем понимает игра — обновите игру");
                return null;
            }
            // A gift needs at least one of the image or the sound; a caption alone is not enough.
            if (string.IsNullOrWhiteSpace(data.Image) && string.IsNullOrWhiteSpace(data.Sound))
            {
                errors.Add("props.json: нет ни картинки (image), ни звука (sound)");
                return null;
            }
            // Image and sound paths are not checked against the pack here; PackMediaLoader.Resolve
            // does that.
            return data;
        }
    }
}
