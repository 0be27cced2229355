using UnityEngine;

namespace MineRex.Core
{
    /// <summary>
    /// Ключ игрока для хранения его данных (профиль и место в мире). Есть сетевой идентификатор —
    /// «steam:» и id. Без него — стабильный guid в PlayerPrefs; в пакетном режиме — guid на сессию.
    /// </summary>
    public static class PlayerIdentity
    {
        public const string PrefsKey = "MineRex.PlayerId";

        private static string _sessionId;

        public static string Current
        {
            get
            {
                // An online id of 0 means none, so an offline guid is used instead.
                if (ServiceLocator.TryGet<IPlatformService>(out var platform) && platform.IsOnline && platform.PlayerId != 0)
                    return "steam:" + platform.PlayerId;

                if (Application.isBatchMode)
                    return _sessionId ??= "guid:" + System.Guid.NewGuid().ToString("N");

                string id = PlayerPrefs.GetString(PrefsKey, string.Empty);
                if (string.IsNullOrEmpty(id))
                {
                    // "N" gives 32 hex chars, so "guid:" + id is 37 characters and passes IsValid.
                    id = "guid:" + System.Guid.NewGuid().ToString("N");
                    PlayerPrefs.SetString(PrefsKey, id);
                    // Saved at once so a crash doesn't hand out a new id next launch.
                    PlayerPrefs.Save();
                }

                return id;
            }
        }

        /// <summary>Допустимый идентификатор: не пустой, до 64 символов, только буквы, цифры
        /// и «:», «-», «_».</summary>
        public static bool IsValid(string id)
        {
            // Bounds the key length used for profile lookup.
            if (string.IsNullOrEmpty(id) || id.Length > 64) return false;
            foreach (char c in id)
                if (!char.IsLetterOrDigit(c) && c != ':' && c != '-' && c != '_') return false;
            return true;
        }
    }
}
