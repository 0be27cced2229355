/*
 * Renders the campus board. It has one line per runner: the name in bold, then the short status
 * from ActivityHouseStatus. The lines of registered places follow after a blank line. Awake
 * switches the TMP text to auto-size so everything fits in the frame. Update rebuilds the text
 * each refresh interval and assigns it only when it changed. Describe and PlacesLine are static,
 * so other UI can build the same text.
 */
using System;
using System.Text;
using MineRex.Core;
using TMPro;
using UnityEngine;

namespace MineRex.Activities
{
    /// <summary>
    /// Табло корпуса: по строке на активность и строки мест, текст подгоняет сам TMP (без скроллов).
    /// Обновляется раз в четверть секунды, не каждым кадром.
    /// </summary>
    public sealed class ActivityHouseBoard : MonoBehaviour
    {
        [SerializeField] private ActivityRunner[] _runners = Array.Empty<ActivityRunner>();

        [SerializeField] private TMP_Text _text;

        [SerializeField, Min(0.05f)] private float _refreshInterval = 0.25f;

        private const float MinFontSize = 1f;

        private readonly StringBuilder _builder = new StringBuilder();

        /// <summary>
        /// Collects frame time until _refreshInterval, then resets to zero.
        /// </summary>
        private float _timer;

        /// <summary>Строки «Название  статус».</summary>
        public static string Describe(ActivityRunner[] runners)
        {
            var builder = new StringBuilder();
            foreach (var runner in runners)
            {
                if (runner == null)
                {
                    continue;
                }
                // An unspawned runner shows as free with 0 participants, whatever its stored
                // State.
                var state = runner.IsNetworkSpawned ? runner.State : ActivityState.Idle;
                var participants = runner.IsNetworkSpawned ? runner.Participants.Count : 0;
                // A line break goes only before lines after the first, so null runners leave no
                // empty lines.
                builder.Append(builder.Length > 0 ? "\n" : string.Empty).Append("<b>").Append(runner.DisplayName).Append("</b>  ")
                    .Append(ActivityHouseStatus.Describe(state, participants, runner.Rules.MaxPlayers));
            }
            // Места кампуса — через пустую строку после активностей.
            var places = PlacesLine("\n");
            if (places.Length > 0)
            {
                // The blank-line gap is added only when activity lines exist. With none, the
                // places start at the top.
                builder.Append(builder.Length > 0 ? "\n\n" : string.Empty).Append(places);
            }
            return builder.ToString();
        }

        /// <summary>Строки мест кампуса через разделитель; пусто — нет зарегистрированных мест.</summary>
        public static string PlacesLine(string separator)
        {
            var builder = new StringBuilder();
            // Lines follow the order of PlaceStatusRegistry.All.
            foreach (var place in PlaceStatusRegistry.All)
            {
                builder.Append(builder.Length > 0 ? separator : string.Empty)
                    .Append(PlaceStatusRegistry.Describe(place));
            }
            return builder.ToString();
        }

        private void Awake()
        {
            if (_text != null)
            {
                // Автоподбор размера: текст целиком помещается в рамку.
                _text.fontSizeMax = Mathf.Max(_text.fontSize, MinFontSize);
                _text.fontSizeMin = MinFontSize;
                _text.enableAutoSizing = true;
                // Text that still does not fit at the minimum size is cut off.
                _text.overflowMode = TextOverflowModes.Truncate;
            }
        }

        private void Update()
        {
            if (_text == null)
            {
                return;
            }
            _timer += Time.deltaTime;
            if (_timer < _refreshInterval)
            {
                return;
            }
            _timer = 0f;
            string text = Describe(_runners);
            if (_text.text != text)
            {
                _text.text = text;
            }
        }
    }
}
