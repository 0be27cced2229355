namespace MineRex.World
{
    /// <summary>
    /// Объявление пака контента: идентификатор, тип, версия, хэш и размер.
    /// </summary>
    public struct PackAnnouncement
    {
        public string Id;
        public string Type;
        public int Version;
        public string Hash;
        public long Size;
    }
}
