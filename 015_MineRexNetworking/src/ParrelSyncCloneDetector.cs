namespace MineRex.Networking
{
    /// <summary>
    /// Признак ParrelSync-клона (разработческий мультиплеер): маркер-файл .clone в корне
    /// клон-проекта.
    /// </summary>
    public static class ParrelSyncCloneDetector
    {
        public const string CloneMarkerFileName = ".clone";

        /// <summary>В этой сборке клоном не является.</summary>
        public static bool IsClone => false;
    }
}
