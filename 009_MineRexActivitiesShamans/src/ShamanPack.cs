/*
 * Holds a shaman pack, that is a list of spirits and a list of cases, and turns two JSON texts
 * into one. Load builds both file paths from the content folder and checks that both exist, then
 * passes their text to Parse. Parse deserializes each file through Read into a small wrapper that
 * carries a format version, rejects versions above the supported one and copies the lists into a
 * new pack. Problems are appended to the caller's error list, and a null return means failure.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MineRex.Activities.Shamans
{
    /// <summary>
    /// Пак хозяйки: <c>spirits.json</c> (духи) + <c>cases.json</c> (дела).
    /// Нужны оба файла.
    /// </summary>
    public sealed class ShamanPack
    {
        public const string PackType = "shamans";
        public const string SpiritsFile = "spirits.json";
        public const string CasesFile = "cases.json";
        /// <summary>
        /// Files with a higher formatVersion are rejected; equal or lower values are accepted.
        /// </summary>
        public const int SupportedFormatVersion = 1;

        public string Id { get; set; }
        public string Title { get; set; }

        public List<SpiritDefinition> Spirits { get; } = new List<SpiritDefinition>();
        public List<ShamanCase> Cases { get; } = new List<ShamanCase>();

        /// <summary>
        /// List.Find returns the first match or null, so with duplicate ids the earliest entry
        /// wins.
        /// </summary>
        public SpiritDefinition FindSpirit(string id)
            => Spirits.Find(s => s.Id == id);

        public ShamanCase FindCase(string id)
            => Cases.Find(c => c.Id == id);
    }

    /// <summary>Разбор двух JSON-файлов пака.</summary>
    public static class ShamanPackParser
    {
        public static ShamanPack Parse(string id, string title, string spiritsJson, string casesJson, List<string> errors)
        {
            // Both files are read before either result is checked, so one call reports problems in
            // both.
            var spiritsFile = Read<SpiritsFileData>(ShamanPack.SpiritsFile, spiritsJson, errors);
            var casesFile = Read<CasesFileData>(ShamanPack.CasesFile, casesJson, errors);

            if (spiritsFile == null || casesFile == null)
                return null;

            // Only versions above the supported one fail; zero or negative versions pass this
            // check.
            if (spiritsFile.FormatVersion > ShamanPack.SupportedFormatVersion
                || casesFile.FormatVersion > ShamanPack.SupportedFormatVersion)
            {
                errors.Add($"формат пака новее, чем понимает игра ({ShamanPack.SupportedFormatVersion}) — обновите игру");
                return null;
            }

            var pack = new ShamanPack { Id = id, Title = title };
            // The fallback covers an explicit "spirits": null in the JSON, which overrides the
            // wrapper's initializer.
            pack.Spirits.AddRange(spiritsFile.Spirits ?? new List<SpiritDefinition>());
            pack.Cases.AddRange(casesFile.Cases ?? new List<ShamanCase>());
            return pack;
        }

        /// <summary>Читает пак из папки контента.</summary>
        public static ShamanPack Load(Data.ContentPack content, List<string> errors)
        {
            string spirits = System.IO.Path.Combine(content.Folder, ShamanPack.SpiritsFile);
            string cases = System.IO.Path.Combine(content.Folder, ShamanPack.CasesFile);
            // Missing files are reported by name here, and Parse is not called.
            if (!System.IO.File.Exists(spirits) || !System.IO.File.Exists(cases))
            {
                errors.Add($"{content.Id}: нужны {ShamanPack.SpiritsFile} и {ShamanPack.CasesFile}");
                return null;
            }

            return Parse(content.Id, content.Manifest.Title, System.IO.File.ReadAllText(spirits), System.IO.File.ReadAllText(cases), errors);
        }

        private static T Read<T>(string file, string json, List<string> errors) where T : class
        {
            // Blank or whitespace-only text is reported as an empty file without calling the
            // deserializer.
            if (string.IsNullOrWhiteSpace(json))
            {
                errors.Add(file + ": пустой файл");
                return null;
            }

            try
            {
                T result = JsonConvert.DeserializeObject<T>(json);
                // The literal JSON null deserializes to null and gets the same empty-file message.
                if (result == null)
                {
                    errors.Add(file + ": пустой файл");
                    return null;
                }

                return result;
            }
            catch (JsonException ex)
            {
                // Only JsonException is caught, and its message is kept in the error text.
                errors.Add(file + ": не JSON (" + ex.Message + ")");
                return null;
            }
        }

        private sealed class SpiritsFileData
        {
            /// <summary>
            /// The default of 1 applies when the file has no formatVersion key.
            /// </summary>
            [JsonProperty("formatVersion")] public int FormatVersion { get; set; } = 1;
            [JsonProperty("spirits")] public List<SpiritDefinition> Spirits { get; set; } = new List<SpiritDefinition>();
        }

        private sealed class CasesFileData
        {
            [JsonProperty("formatVersion")] public int FormatVersion { get; set; } = 1;
            [JsonProperty("cases")] public List<ShamanCase> Cases { get; set; } = new List<ShamanCase>();
        }
    }
}
