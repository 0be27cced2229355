/*
 * Host-side follow-up to the shared state. The "now playing" line shows the title, or the source
 * when no title is set. After a film ends, TryAutoNext waits a delay and then selects the next
 * downloaded YouTube file or the next list entry.
 */
using MineRex.Core;
using System;
using UnityEngine;

namespace MineRex.Cinema
{
    // Строка «сейчас идёт» и переход к следующему фильму.
    public sealed partial class CinemaScreen
    {
        private void RefreshNowPlaying()
        {
            if (_nowPlaying == null) return;
            string title = string.IsNullOrEmpty(_source.Value)
                ? string.Empty
                : (string.IsNullOrEmpty(_title.Value) ? _source.Value : _title.Value);
            // The text is rewritten only when the title changes.
            if (title == _shownTitle) return;
            _shownTitle = title;
            _nowPlaying.text = title.Length == 0 ? string.Empty : Loc.T("cinema.nowplaying", title);
        }

        #region переход к следующему фильму

        /// <summary>
        /// После конца фильма, выждав паузу, — следующий сам: из очереди YouTube или из списка.
        /// autoPlayNext off — хост переключает сам.
        /// </summary>
        private void TryAutoNext()
        {
            if (_config != null && !_config.AutoPlayNext) return;
            // Runs once per film, because Load resets _autoNextDone and _finishedAt when the
            // source changes.
            if (_autoNextDone || _playing.Value || string.IsNullOrEmpty(_source.Value)) return;
            // Reads the anchor, which ServerTick sets to the length when the film ends.
            if (!CinemaClock.IsFinished(_anchorPosition.Value, _length)) return;
            // The first finished frame only records the time.
            if (_finishedAt < 0f) { _finishedAt = Time.time; return; }
            float delay;
            // The test override comes first, then config, then 4 s.
            if (AutoNextDelayForTests is { } forcedDelay) delay = forcedDelay;
            else delay = _config != null ? _config.AutoNextDelay : 4f;
            if (Time.time - _finishedAt < delay) return;
            int i = _ytOrder.IndexOf(_source.Value);
            if (i >= 0)
            {
                // A downloaded YouTube file advances along _ytOrder.
                if (i + 1 < _ytOrder.Count)
                {
                    _autoNextDone = true;
                    string next = _ytOrder[i + 1];
                    RequestSelect(next, CinemaPlaylist.TitleFromFile(next));
                }
                else if (!YouTubeBusy)
                {
                    // At the last downloaded file, auto-next stays armed while downloads continue,
                    // so it picks up the next file once that is added. Only an idle queue ends it.
                    _autoNextDone = true;
                }
                return;
            }
            _autoNextDone = true;
            int idx = IndexOfSource(_source.Value);
            // List films advance only when they are not the last entry; the list does not wrap.
            if (idx >= 0 && idx < Entries.Count - 1) RequestStep(1);
        }
        #endregion
    }
}
