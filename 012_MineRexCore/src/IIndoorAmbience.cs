/*
 * Lists registered places that are radio stations, ordered by RadioKey, steps a wave index, and
 * holds an indoor light multiplier starting at 1.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MineRex.Core
{
    public static class RadioStations
    {
        public static List<IRadioStation> Available()
        {
            var stations = new List<IRadioStation>();
            foreach (IPlaceStatus place in PlaceStatusRegistry.All)
                if (place is IRadioStation radio)
                    stations.Add(radio);

            stations.Sort((a, b) => string.CompareOrdinal(a.RadioKey, b.RadioKey));
            return stations;
        }

        public static int NextWave(int current, int stationCount)
        {
            // Cycles through 0..stationCount, one more position than stations: with 3 stations, 3
            // goes to 0; zero stations always give 0.
            return stationCount <= 0 ? 0 : (current + 1) % (stationCount + 1);
        }
    }

    public static class IndoorLighting
    {
        public static float Multiplier { get; set; } = 1f;
    }
}
