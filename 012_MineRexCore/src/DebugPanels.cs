/*
 * Debug panel visibility, read once from the command line ("-netdebug" anywhere, exact case) on
 * first access; setting it or Toggle overrides that for the run.
 */
using System;

namespace MineRex.Core
{
    public static class DebugPanels
    {
        public const string CommandLineFlag = "-netdebug";

        static bool? _visible;

        public static bool Visible
        {
            get
            {
                if (!_visible.HasValue)
                    _visible = Array.IndexOf(Environment.GetCommandLineArgs(), CommandLineFlag) >= 0;
                return _visible.Value;
            }
            set => _visible = value;
        }

        public static void Toggle() => Visible = !Visible;
    }
}
