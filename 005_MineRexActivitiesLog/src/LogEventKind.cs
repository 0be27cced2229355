namespace MineRex.Activities.Log
{
    public enum LogEventKind : byte
    {
        /// <summary>
        /// A reverse from a judge and a scheduled reverse are handled identically.
        /// </summary>
        Reverse,   // Обычный или судейский разворот
        Surge,     // Судейское ускорение
    }
}
