/*
 * Checks whether a crate box, placed in bay space by a matrix, lies wholly inside the cargo bay by
 * testing its eight corners.
 */
using UnityEngine;

namespace MineRex.Activities.Delivery
{
    public static class DeliveryCargoRules
    {
        public static bool Fits(Bounds bay, Bounds crate, Matrix4x4 crateToBay)
        {
            for (var sx = -1; sx <= 1; sx += 2)
                for (var sy = -1; sy <= 1; sy += 2)
                    for (var sz = -1; sz <= 1; sz += 2)
                    {
                        // The signs of sx, sy and sz are each -1 or 1, so together they reach
                        // every corner; the first corner outside the bay ends the check with
                        // false.
                        var corner = crateToBay.MultiplyPoint3x4(crate.center + Vector3.Scale(crate.extents, new Vector3(sx, sy, sz)));
                        if (!bay.Contains(corner))
                            return false;
                    }

            return true;
        }
    }
}
