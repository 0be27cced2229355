// Stand-in for UnityEngine.Cursor: holds the lock state and visibility the game sets (no pointer here).
namespace UnityEngine
{
    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }
}
