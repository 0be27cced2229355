using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace MineRex.Core
{
    /// <summary>
    /// Чистая таблица «ключ → текст». Без файлов, Unity-событий и настроек: таблицы с диска грузит
    /// <see cref="Loc"/> и сам решает, что показать, если ключа нет. Поэтому тесты гоняют её в
    /// Edit Mode без игры.
    /// </summary>
    public sealed class LocTable
    {
        /// <summary>
        /// Ordinal comparison: keys match case-sensitively, so "Menu.Title" and "menu.title" are
        /// different strings.
        /// </summary>
        private readonly Dictionary<string, string> _strings = new(StringComparer.Ordinal);

        public int Count => _strings.Count;
        public IEnumerable<string> Keys => _strings.Keys;

        /// <summary>
        /// Строчки вида «ключ = текст»; пустые и `#…` пропускаются; `\n` в тексте — перенос;
        /// `\u0020` — пробел, который trim не срежет. Дубликат ключа, строчка без «=» или
        /// с пустым ключом — ошибка в список: мусор не должен молча затенить перевод.
        /// </summary>
        public static LocTable Parse(string text, List<string> errors)
        {
            LocTable table = new();
            // Normalising CRLF first means files saved on Windows don't leave a trailing '\r' on
            // every value.
            string[] lines = (text ?? string.Empty).Replace("\r\n", "\n").Split('\n');
            for (int n = 0; n < lines.Length; n++)
            {
                string line = lines[n].Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                int sign = line.IndexOf('=');
                // sign == 0 means the key is empty, so "= text" is reported just like a line with
                // no '=' at all.
                if (sign <= 0)
                {
                    errors?.Add($"строка {n + 1}: нет «ключ = текст»");
                    continue;
                }
                string key = line.Substring(0, sign).Trim();
                string value = line.Substring(sign + 1).Trim().Replace("\\n", "\n").Replace("\\u0020", " ");
                // First occurrence wins; a later duplicate is only reported, never overwrites.
                if (table._strings.ContainsKey(key)) errors?.Add($"строка {n + 1}: ключ «{key}» уже был");
                else table._strings[key] = value;
            }

            return table;
        }

        public bool TryGet(string key, out string value) => _strings.TryGetValue(key, out value);
    }

    /// <summary>
    /// Локализация: всё, что показывается игроку, идёт через `Loc.T("ключ")`, язык меняется на
    /// лету — подписчики <see cref="Changed"/> пересобирают формы. Таблицы лежат в
    /// `StreamingAssets/Localization/язык.lang` и правятся без пересборки. Ключа нет ни в
    /// выбранном языке, ни в «ru» — в консоль предупреждение один раз, на экране — сам ключ в
    /// скобках: пропавший перевод виден глазом, а не молчит.
    /// </summary>
    public static class Loc
    {
        public const string DefaultLanguage = "ru";
        public const string FileExtension = ".lang";

        private static readonly Dictionary<string, LocTable> Tables = new();
        private static readonly HashSet<string> Reported = new();

        private static string _language = DefaultLanguage;

        /// <summary>Где лежат таблицы — по умолчанию `StreamingAssets/Localization/`.</summary>
        public static string Folder { get; set; } = Path.Combine(StreamingAssets.EffectiveRoot, "Localization");

        public static event Action Changed;

        public static string Language => _language;

        public static string T(string key)
        {
            if (string.IsNullOrEmpty(key)) return string.Empty;
            // Current language first, then "ru" as fallback; both tables load lazily on first use.
            if (TableFor(_language).TryGet(key, out string text)) return text;
            if (TableFor(DefaultLanguage).TryGet(key, out text)) return text;
            // Reported holds each missing key once, so a key hit every frame warns only once per
            // Reload.
            if (Reported.Add(key))
                Debug.LogWarning($"[Loc] нет строки «{key}» ни в «{_language}», ни в «{DefaultLanguage}».");
            return "[" + key + "]";
        }

        /// <summary>`{0}`, `{1}`-аргументы через string.Format: ошибка формата — шаблон как есть, не краш.</summary>
        public static string T(string key, params object[] args)
        {
            // A missing key yields "[key]", which has no placeholders and formats to itself.
            string pattern = T(key);
            try { return string.Format(pattern, args); }
            catch (FormatException) { return pattern; }
        }

        /// <summary>Поставить язык. Такое же значение ничего не делает; другое — Changed, и формы
        /// пересобираются. Пустое значение — язык по умолчанию.</summary>
        public static void SetLanguage(string language)
        {
            var wanted = string.IsNullOrEmpty(language) ? DefaultLanguage : language;
            // Equal value returns early so subscribers don't rebuild forms for nothing.
            if (wanted == _language) return;
            _language = wanted;
            Changed?.Invoke();
        }

        /// <summary>Забыть таблицы и перечитать с диска: правка `.lang` видна без перезапуска.</summary>
        public static void Reload()
        {
            // Clearing the cache makes the next T() reread the files from Folder.
            Tables.Clear();
            Reported.Clear();
            Changed?.Invoke();
        }

        private static LocTable TableFor(string language)
        {
            if (Tables.TryGetValue(language, out var cached)) return cached;
            var path = Path.Combine(Folder, language + FileExtension);
            var errors = new List<string>();
            try
            {
                // A missing file becomes an empty table and is cached, so the disk isn't checked
                // again on each lookup.
                cached = File.Exists(path) ? LocTable.Parse(File.ReadAllText(path), errors) : LocTable.Parse(string.Empty, null);
            }
            catch (IOException ex)
            {
                // A read failure is cached as an empty table too; only Reload retries it.
                errors.Add(ex.Message);
                cached = LocTable.Parse(string.Empty, null);
            }

            foreach (var e in errors) Debug.LogWarning($"[Loc] {language}{FileExtension}: {e}");
            Tables[language] = cached;
            return cached;
        }
    }
}
