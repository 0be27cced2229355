using System;
using System.Collections.Generic;

namespace MineRex.Activities.Shamans
{
    /// <summary>
    /// Выбор дела: листаются только дела текущей локации, по кругу; отдельно —
    /// переход по кругу локаций, в которых есть дела.
    /// </summary>
    public static class ShamanCaseChoice
    {
        /// <summary>Дело без локации — в aal.</summary>
        public static string LocationOf(ShamanCase shamanCase) =>
            shamanCase == null || string.IsNullOrEmpty(shamanCase.Location) ? "aal" : shamanCase.Location;

        /// <summary>Следующее дело той же локации по кругу; если оно одно — остаётся текущее.</summary>
        public static int NextCase(IReadOnlyList<ShamanCase> cases, int current)
        {
            // An empty list gives -1. An out-of-range current restarts at the first case.
            if (cases == null || cases.Count == 0) return -1;
            if (current < 0 || current >= cases.Count) return 0;
            var location = LocationOf(cases[current]);
            // The step goes up to Count, so the last step reaches current itself. Example:
            // locations [aal, x, aal] and current 2: step 1 gives index 0 (aal), so 0 is returned.
            for (var step = 1; step <= cases.Count; step++)
            {
                var index = (current + step) % cases.Count;
                if (LocationOf(cases[index]) == location) return index;
            }
            return current;
        }

        /// <summary>
        /// Первое дело следующей доступной локации по кругу.
        /// </summary>
        public static int NextLocation(IReadOnlyList<ShamanCase> cases, int current, Func<string, bool> isAvailable)
        {
            if (cases == null || cases.Count == 0) return -1;
            var locations = Locations(cases, isAvailable);
            // With no available locations, keeps a valid current, otherwise falls back to case 0.
            if (locations.Count == 0) return current >= 0 && current < cases.Count ? current : 0;
            var currentLocation = current >= 0 && current < cases.Count ? LocationOf(cases[current]) : null;
            // IndexOf gives -1 when the current location is unavailable or current is invalid. (-1
            // + 1) % n then picks the first location.
            var start = locations.IndexOf(currentLocation);
            var to = locations[(start + 1) % locations.Count];
            // Only one location is available, so the current case stays.
            if (to == currentLocation) return current;
            // Jumps to the first case of that location in list order.
            for (var i = 0; i < cases.Count; i++)
                if (LocationOf(cases[i]) == to) return i;
            return current;
        }

        /// <summary>Доступные локации, в которых есть дела: сначала известные по порядку, потом прочие.</summary>
        public static List<string> Locations(IReadOnlyList<ShamanCase> cases, Func<string, bool> isAvailable)
        {
            var result = new List<string>();
            if (cases == null) return result;
            // Known locations come first, in ShamanIds.AllLocations order. Unknown ones follow in
            // the order they first appear among the cases. Contains keeps each one once.
            foreach (var known in ShamanIds.AllLocations)
                if (HasCases(cases, known) && (isAvailable == null || isAvailable(known)))
                    result.Add(known);
            // Дело в ещё не названной комнате — в хвост.
            foreach (var shamanCase in cases)
            {
                var location = LocationOf(shamanCase);
                if (result.Contains(location) || Array.IndexOf(ShamanIds.AllLocations, location) >= 0) continue;
                if (isAvailable == null || isAvailable(location)) result.Add(location);
            }
            return result;
        }

        /// <summary>Сколько дел в локации.</summary>
        public static int CountIn(IReadOnlyList<ShamanCase> cases, string location)
        {
            var count = 0;
            if (cases != null)
                foreach (var shamanCase in cases)
                    if (LocationOf(shamanCase) == location) count++;
            return count;
        }

        static bool HasCases(IReadOnlyList<ShamanCase> cases, string location) => CountIn(cases, location) > 0;
    }
}
