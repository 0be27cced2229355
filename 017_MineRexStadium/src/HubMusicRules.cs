namespace MineRex.Stadium
{
    /// <summary>
    /// Which background track plays where: the main menu scene gets the menu theme, both
    /// world scenes get the hub theme, and the hub theme goes quiet inside a venue.
    /// </summary>
    public static class HubMusicRules
    {
        /// <summary>
        /// Rule levels sit below 1 so that the music setting at full still leaves room under other
        /// sound.
        /// </summary>
        public const float MenuLevel = 0.55f;
        public const float HubLevel = 0.28f;

        public enum Track { None, Menu, Hub }

        public static Track For(string sceneName)
        {
            // Scene names must match exactly and are case-sensitive; any other scene gets None and
            // silence.
            if (sceneName == "MainMenu") return Track.Menu;
            if (sceneName == "World" || sceneName == "WorldNew") return Track.Hub;
            return Track.None;
        }

        /// <summary>The volume this track is heard at: 0 when silent or inside a venue.</summary>
        public static float Volume(Track track, float musicSetting, bool insideVenue)
        {
            switch (track)
            {
                // The setting is clamped, so a value outside 0 to 1 can never push the level past
                // MenuLevel or below zero.
                case Track.Menu: return MenuLevel * Clamp01(musicSetting);
                case Track.Hub: return insideVenue ? 0f : HubLevel * Clamp01(musicSetting);
                default: return 0f;
            }
        }

        private static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
    }
}
