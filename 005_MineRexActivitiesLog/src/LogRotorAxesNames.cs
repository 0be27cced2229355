/*
 * Holds one shared constant string used for naming rotor axes.
 */
namespace MineRex.Activities.Log
{
    public static class LogRotorAxesNames
    {
        public const string Axis = "Axis_";
    }
}
