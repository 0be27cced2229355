using MineRex.Core;

namespace MineRex.Data
{
    /// <summary>
    /// Stored as a byte to keep the status small.
    /// </summary>
    public enum PackSyncStatus : byte
    {
        Unknown,
        /// <summary>Ровно такой же пак: тот же идентификатор, тот же хеш, нечего докачивать.</summary>
        Same,
        Missing,
        Receiving,
        /// <summary>Версия пака у игрока не та, что у хоста.</summary>
        OtherVersion,
        /// <summary>Версия совпадает, хеш другой — поправили без смены версии, так делать нельзя.</summary>
        OtherHash,
        Unavailable
    }

    /// <summary>
    /// Что делать игроку, если пак у него не тот, что у хоста. Только решение и тексты, без сети и диска.
    /// </summary>
    public static class PackSyncRules
    {
        public static string OtherVersionText => Loc.T("pack.other_version");
        public static string OtherHashText => Loc.T("pack.other_hash");
        public static string ReceivedText => Loc.T("pack.received");
        public static string UnavailableText => Loc.T("pack.unavailable");

        /// <summary>Сверяет пак хоста со своим; <paramref name="local"/> null — у игрока его нет.</summary>
        public static PackSyncStatus Compare(string hostHash, int hostVersion, ContentPack local)
        {
            if (local == null) return PackSyncStatus.Missing;
            if (local.Manifest.Version != hostVersion) return PackSyncStatus.OtherVersion;
            // An empty local Hash, from a missing file, never equals a real host hash.
            if (local.Hash != hostHash) return PackSyncStatus.OtherHash;
            return PackSyncStatus.Same;
        }

        /// <summary>Короткая подпись для списка у игрока: «quiz.windwalkers, у тебя версия 2, у хоста 3».</summary>
        public static string Describe(PackSyncStatus status, string id, int hostVersion, string hostHash, ContentPack local, string reason = null)
        {
            switch (status)
            {
                case PackSyncStatus.OtherVersion:
                    // The player's version is 0 when the player has no pack.
                    return string.Format(OtherVersionText, id, hostVersion, local != null ? local.Manifest.Version : 0);
                case PackSyncStatus.OtherHash:
                    return string.Format(OtherHashText, id, PackHash.Short(local?.Hash), PackHash.Short(hostHash));
                case PackSyncStatus.Unavailable:
                    // Falls back to a default reason when none is given.
                    return string.Format(UnavailableText, id, reason ?? "ошибка");
                default:
                    // Same, Missing, Receiving and Unknown have no line of their own.
                    return string.Empty;
            }
        }

        /// <summary>Можно ли запускать игру с этим паком: при полном совпадении и при расхождении по версии или по хешу.</summary>
        public static bool IsUsable(PackSyncStatus status)
        {
            // Missing, Receiving, Unavailable and Unknown block the start.
            return status == PackSyncStatus.Same || status == PackSyncStatus.OtherVersion || status == PackSyncStatus.OtherHash;
        }
    }
}
