/*
 * Two drink kinds stored in a byte: Beer is zero, Vodka is one.
 */
namespace MineRex.Interaction
{
    public enum DrinkKind : byte
    {
        Beer = 0,
        Vodka = 1,
    }
}
