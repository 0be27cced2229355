using System.Collections.Generic;

namespace MineRex.Core
{
    /// <summary>
    /// Реестр мест — общий список «где и что идёт». Места регистрируются сами, а читающий
    /// знает только этот реестр.
    /// </summary>
    public static class PlaceStatusRegistry
    {
        private static readonly List<IPlaceStatus> Places = new();

        public static IReadOnlyList<IPlaceStatus> All => Places;

        public static void Register(IPlaceStatus place)
        {
            // Duplicates and null are ignored, so registering twice is harmless.
            if (place != null && !Places.Contains(place)) Places.Add(place);
        }

        public static void Unregister(IPlaceStatus place)
        {
            // The place is removed by equality; a missing place is ignored.
            Places.Remove(place);
        }

        public static string Describe(IPlaceStatus place)
        {
            // Place names and details are passed as {0}/{1} arguments of the localised templates.
            return place.IsActive
                ? Loc.T("place.active", place.PlaceName, place.Detail)
                : Loc.T("place.idle", place.PlaceName);
        }
    }
}
