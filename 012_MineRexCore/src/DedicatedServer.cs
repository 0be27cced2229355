/*
 * Reads dedicated mode and a port override from command-line arguments, parsing each on first
 * access and caching it until ResetForTests clears both.
 */
using System;

namespace MineRex.Core
{
    public static class DedicatedServer
    {
        const string DedicatedFlag = "-coa-dedicated";
        const string PortFlag = "-coa-port";

        static bool? _isDedicated;
        static int? _portOverride;

        public static bool IsDedicated
        {
            get
            {
                if (!_isDedicated.HasValue)
                    _isDedicated = HasFlag(Environment.GetCommandLineArgs(), DedicatedFlag);
                return _isDedicated.Value;
            }
        }

        public static int PortOverride
        {
            get
            {
                if (!_portOverride.HasValue)
                    _portOverride = ReadPort(Environment.GetCommandLineArgs());
                return _portOverride.Value;
            }
        }

        public static void ResetForTests()
        {
            _isDedicated = null;
            _portOverride = null;
        }

        static bool HasFlag(string[] args, string flag)
        {
            // Flag comparison ignores case, so "-COA-DEDICATED" also counts.
            foreach (string arg in args)
                if (string.Equals(arg, flag, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        static int ReadPort(string[] args)
        {
            // Stops one short of the end because the port must follow the flag. The first flag
            // followed by a number in 1..65535 wins: "-coa-port 70000 -coa-port 7777" gives 7777,
            // and -1 means no override.
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (string.Equals(args[i], PortFlag, StringComparison.OrdinalIgnoreCase)
                    && int.TryParse(args[i + 1], out int port) && port > 0 && port <= 65535)
                    return port;
            }
            return -1;
        }
    }
}
