namespace MineRex.Core
{
    /// <summary>Одна формулировка присутствия игрока для всей игры; тексты берутся из локализации.</summary>
    public static class PresenceText
    {
        public static string InMenu => Loc.T("presence.menu");

        public static string InLobbyFormat => Loc.T("presence.lobby");

        public static string InGameFormat => Loc.T("presence.game_count");

        public static string InGame => Loc.T("presence.game");

        /// <param name="playersInGame">Если <paramref name="inGame"/> и ноль или меньше — короткий вариант без числа: ноль здесь значит «не знаем».</param>
        public static string Describe(bool inGame, int playersInGame, bool inLobby, int lobbyMembers, int lobbyMax)
        {
            if (inGame)
                return playersInGame > 0 ? string.Format(InGameFormat, playersInGame) : InGame;
            if (!inLobby) return InMenu;
            // Lobby template takes {0} members and {1} maximum.
            return string.Format(InLobbyFormat, lobbyMembers, lobbyMax);
        }

        /// <summary>
        /// Zero lobby id gives an empty connect string, i.e. no join option.
        /// </summary>
        public static string ConnectString(ulong lobbyId) => lobbyId == 0 ? string.Empty : $"+connect_lobby {lobbyId}";
    }
}
