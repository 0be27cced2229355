namespace MineRex.Core
{
    /// <summary>Друг на платформе: идентификатор, имя и в сети ли он.</summary>
    public readonly struct PlatformFriend
    {
        /// <summary>
        /// Plain value carrier; the name isn't sanitised here.
        /// </summary>
        public PlatformFriend(ulong id, string name, bool isOnline)
        {
            Id = id;
            Name = name;
            IsOnline = isOnline;
        }

        public ulong Id { get; }
        public string Name { get; }
        public bool IsOnline { get; }
    }
}
