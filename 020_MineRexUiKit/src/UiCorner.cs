/*
 * Values index the corner array in UiCanvas; keep them contiguous from zero.
 */
namespace MineRex.UiKit
{
    public enum UiCorner
    {
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight,
        TopCenter,
        BottomCenter
    }
}
