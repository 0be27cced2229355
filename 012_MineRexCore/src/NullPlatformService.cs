using System;
using System.Collections.Generic;

namespace MineRex.Core
{
    /// <summary>
    /// Платформа без платформы: тесты в Edit Mode, игра без запущенного Steam, сбой
    /// инициализации. Ник — сохранённый локально, друзей нет.
    /// </summary>
    public sealed class NullPlatformService : IPlatformService
    {
        /// <summary>
        /// Platform display name, not the player's nickname.
        /// </summary>
        public const string OfflineName = "Офлайн";

        public string Name => OfflineName;
        public bool IsOnline => false;
        /// <summary>
        /// Reads PlayerPrefs (or the session name in batch mode) on every access.
        /// </summary>
        public string PlayerName => PlayerNameStore.Load();
        /// <summary>
        /// 0 stands for "no id"; PlayerIdentity treats it as offline.
        /// </summary>
        public ulong PlayerId => 0;

        public IReadOnlyList<PlatformFriend> GetFriends() => Array.Empty<PlatformFriend>();
    }
}
