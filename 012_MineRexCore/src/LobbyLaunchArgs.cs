/*
 * Parses a lobby id from launch arguments and holds lobby member data.
 */
using System;

namespace MineRex.Core
{
    public static class LobbyLaunchArgs
    {
        public const string ConnectLobby = "+connect_lobby";

        public static ulong Parse(string[] args)
        {
            if (args == null)
                return 0;
            // The first "+connect_lobby", in any case, followed by a parsable unsigned number
            // gives the id. A null array, no flag, the flag as the last argument or a bad number
            // all give 0.
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (string.Equals(args[i], ConnectLobby, StringComparison.OrdinalIgnoreCase)
                    && ulong.TryParse(args[i + 1], out ulong id))
                    return id;
            }
            return 0;
        }
    }

    public readonly struct LobbyMember
    {
        public LobbyMember(ulong id, string name, bool isOwner)
        {
            Id = id;
            Name = name;
            IsOwner = isOwner;
        }

        public ulong Id { get; }
        public string Name { get; }
        public bool IsOwner { get; }
    }
}
