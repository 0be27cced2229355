namespace MineRex.Core
{
    /// <summary>
    /// Решает, пытаться ли поднимать Steam: выключен в настройках, пакетный режим или флаг
    /// «-nosteam» в аргументах запуска — нет.
    /// </summary>
    public static class PlatformSelection
    {
        public const string NoSteamFlag = "-nosteam";

        /// <param name="enabledInSettings">Включён ли Steam в настройках.</param>
        /// <param name="commandLine">Аргументы запуска; null — аргументов нет.</param>
        /// <param name="batchMode">Без окна — нет смысла поднимать клиент.</param>
        public static bool ShouldTrySteam(bool enabledInSettings, string[] commandLine, bool batchMode)
        {
            // Settings and batch mode are checked before scanning arguments.
            if (!enabledInSettings || batchMode) return false;
            if (commandLine != null)
            {
                foreach (var arg in commandLine)
                    if (string.Equals(arg, NoSteamFlag, System.StringComparison.OrdinalIgnoreCase)) return false;
            }

            return true;
        }
    }
}
