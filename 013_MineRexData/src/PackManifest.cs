using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace MineRex.Data
{
    /// <summary>
    /// Паспорт пака, третьего контента: manifest.json. Общая схема и разбор для всех типов —
    /// формат вопросов/фейков/нааддымов/свойств остаётся каким был, пак просто переопределяет файлы в своей папке.
    /// </summary>
    public sealed class PackManifest
    {
        public const string FileName = "manifest.json";
        public const int SupportedFormatVersion = 1;
        public const int MaxIdLength = 64;

        /// <summary>
        /// Must start with a letter or digit, followed by lowercase letters, digits and ". _ -";
        /// for example "vasya.music".
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex IdPattern =
            new System.Text.RegularExpressions.Regex(@"^[a-z0-9][a-z0-9._-]*$");

        /// <summary>Уникальный идентификатор; он же ключ в кеше «идентификатор@хеш».</summary>
        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>Версия содержимого пака; растёт на каждом выпуске.</summary>
        [JsonProperty("version")]
        public int Version { get; set; } = 1;

        /// <summary>Версия формата манифеста; пак с формой новее, чем понимает игра, не регистрируется.</summary>
        [JsonProperty("formatVersion")]
        public int FormatVersion { get; set; } = SupportedFormatVersion;

        /// <summary>Тип контента; один из <see cref="PackTypes"/>.</summary>
        [JsonProperty("type")]
        public string Type { get; set; }

        /// <summary>Подпись для подбора и экрана «данные». Нет — показываем идентификатор.</summary>
        [JsonProperty("title")]
        public string Title { get; set; }

        /// <summary>Язык контента.</summary>
        [JsonProperty("language")]
        public string Language { get; set; }

        /// <summary>Автор, чтобы в обсуждении спрашивать, кто делал.</summary>
        [JsonProperty("author")]
        public string Author { get; set; }

        /// <summary>
        /// Файлы пака, пути относительно папки пака: вопросы, тексты, картинки.
        /// У каждого типа свои: квиз — Vopros.json и Text.json, набор — game.json и его ресурсы.
        /// </summary>
        [JsonProperty("files")]
        public List<string> Files { get; set; } = new List<string>();

        /// <summary>Разбирает манифест и проверяет поля: идентификатор, тип и состав файлов.</summary>
        public static PackManifest Parse(string json, List<string> errors)
        {
            // Returns null and appends to errors on any problem; all field problems are collected
            // in one pass instead of stopping at the first.
            PackManifest manifest;
            try
            {
                manifest = JsonConvert.DeserializeObject<PackManifest>(json);
            }
            catch (JsonException e)
            {
                errors.Add($"{FileName}: не JSON ({e.Message})");
                return null;
            }

            if (manifest == null)
            {
                errors.Add($"{FileName}: пустой файл");
                return null;
            }

            // Only errors added during this call are counted, since the caller may pass in a list
            // that is not empty.
            int errorsBefore = errors.Count;
            if (string.IsNullOrWhiteSpace(manifest.Id))
                errors.Add($"{FileName}: нет id");
            else if (manifest.Id.Length > MaxIdLength || !IdPattern.IsMatch(manifest.Id))
                errors.Add($"{FileName}: id «{manifest.Id}» — только латиница в нижнем регистре, цифры, «.», «-», «_», до {MaxIdLength} символов (например «vasya.music»)");

            if (string.IsNullOrWhiteSpace(manifest.Type))
                errors.Add($"{FileName}: нет type");
            else if (!PackTypes.IsKnown(manifest.Type))
                errors.Add($"{FileName}: неизвестный type «{manifest.Type}» — бывает: {string.Join(", ", PackTypes.All)}");

            // A missing "version" defaults to 1; values of 0 and below are rejected.
            if (manifest.Version < 1)
                errors.Add($"{FileName}: version должен быть 1 или больше (растёт с каждым выпуском пака)");

            // A missing "formatVersion" counts as supported; older values are accepted.
            if (manifest.FormatVersion > SupportedFormatVersion)
                errors.Add($"{FileName}: формат версии {manifest.FormatVersion} новее, чем понимает игра ({SupportedFormatVersion}) — обновите игру");

            if (manifest.Files == null || manifest.Files.Count == 0)
                errors.Add($"{FileName}: пустой список files");
            else
                foreach (string file in manifest.Files)
                    if (!IsInsidePack(file))
                        errors.Add($"{FileName}: файл «{file}» должен лежать внутри папки пака (без «..» и полных путей)");

            return errors.Count == errorsBefore ? manifest : null;
        }

        /// <summary>Файл внутри папки пака и без уходов наружу через «..».</summary>
        public static bool IsInsidePack(string relative)
        {
            // Null, empty and whitespace are rejected.
            if (string.IsNullOrWhiteSpace(relative)) return false;
            string normalized = relative.Replace('\\', '/');
            // Refuses a leading "/", any ":" (so drive letters such as "C:" too) and any ".."
            // segment; "a..b" is allowed because only whole segments are compared.
            return !normalized.StartsWith("/") && !normalized.Contains(":") && Array.IndexOf(normalized.Split('/'), "..") < 0;
        }
    }
}
