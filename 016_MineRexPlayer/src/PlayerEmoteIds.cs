/*
 * Shared constants that map each emote number to its animator parameter names, state name and
 * interface title. An emote number is also the index into StateNames and Titles.
 */
namespace MineRex.Player
{
    /// <summary>
    /// Номера и имена эмоций: параметры аниматора, имена состояний
    /// и подписи для интерфейса.
    /// </summary>
    public static class PlayerEmoteIds
    {
        public const string IsEmotingParam = "IsEmoting";
        public const string EmoteIndexParam = "EmoteIndex";
        public const string EmoteStartParam = "EmoteStart";

        public const int Dance = 0;
        public const int Sit = 1;
        public const int Talk = 2;
        public const int Squat = 3;
        /// <summary>
        /// Count is one past the last id, so ids must run from zero without gaps, and each array
        /// needs Count entries in id order.
        /// </summary>
        public const int Count = Squat + 1;

        public static readonly string[] StateNames =
        {
            "Emote_Dance", "Emote_SitIdle", "Emote_Talk", "Emote_Squat"
        };

        public static readonly string[] Titles =
        {
            "Танец", "Сесть", "Базарить", "На корточки"
        };
    }
}
