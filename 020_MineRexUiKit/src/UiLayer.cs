/*
 * Values index the layer array; later members draw above earlier ones.
 */
namespace MineRex.UiKit
{
    public enum UiLayer
    {
        Hud,
        Windows,
        Toasts
    }
}
