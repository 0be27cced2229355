using UnityEngine;

namespace MineRex.Core
{
    /// <summary>
    /// Ник в PlayerPrefs, рядом с id, а не в профиле. Пакетный прогон не пишет ник на диск —
    /// держит его только на время сессии.
    /// </summary>
    public static class PlayerNameStore
    {
        public const string PrefsKey = "MineRex.PlayerName";

        private static string _sessionName;

        /// <summary>
        /// Never empty: with nothing stored it returns the default name.
        /// </summary>
        public static string Load() => PlayerNameRules.Sanitize(Stored());

        /// <summary>Ник платформы — пока игрок не выставил свой.</summary>
        public static string LoadOrPlatform()
        {
            // The platform name counts only while online; otherwise the default name is used.
            var platform = ServiceLocator.TryGet<IPlatformService>(out var p) && p.IsOnline ? p.PlayerName : null;
            return Resolve(Stored(), platform);
        }

        /// <summary>Сохранённый ник — выбор игрока; пустой или из одних пробелов — ник платформы.</summary>
        public static string Resolve(string storedRaw, string platformName)
        {
            // Only a blank stored value yields to the platform name, so a saved name always wins.
            return PlayerNameRules.Sanitize(string.IsNullOrWhiteSpace(storedRaw) ? platformName : storedRaw);
        }

        /// <summary>Сохраняет ник после <see cref="PlayerNameRules.Sanitize"/> и возвращает сохранённое.</summary>
        public static string Save(string raw)
        {
            string name = PlayerNameRules.Sanitize(raw);
            // Batch mode keeps the name in memory only, so parallel runs don't overwrite each
            // other's prefs.
            if (Application.isBatchMode)
            {
                _sessionName = name;
                return name;
            }

            PlayerPrefs.SetString(PrefsKey, name);
            PlayerPrefs.Save();
            return name;
        }

        private static string Stored()
        {
            // A missing or unset name reads as empty, which Resolve and Sanitize turn into a
            // fallback.
            return Application.isBatchMode ? _sessionName ?? string.Empty : PlayerPrefs.GetString(PrefsKey, string.Empty);
        }
    }
}
