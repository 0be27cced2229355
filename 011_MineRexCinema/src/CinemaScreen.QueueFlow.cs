/*
 * Host-side download pipeline. YouTube videos and playlists are fetched into a session folder, and
 * local files that need conversion are converted in the background. Results are either selected or
 * kept for auto-next. A playlist reader fills _ytQueue, items start one at a time, and each
 * finished file is appended to _ytOrder; the first is selected and the rest are only announced.
 * YouTubeBusy blocks new requests while a list is read, a queue remains or a fetch runs. The Poll
 * methods are driven from Update on the host, and RequestStep moves through the local list.
 */
using MineRex.Core;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MineRex.Cinema
{
    // Очереди YouTube, конвертация и шаг по списку.
    public sealed partial class CinemaScreen
    {
        #region YouTube

        public void RequestYouTube(string id)
        {
            // Only the host, a spawned server instance, may start downloads.
            if (!CanControl) return;
            if (YouTubeBusy) { ShowHint(Loc.T("cinema.yt.busy")); return; }
            ServerStartYouTube(id);
        }

        private void ServerStartYouTube(string id)
        {
            // Checked again because the submit RPC calls this directly; a busy request is dropped
            // silently.
            if (YouTubeBusy) return;
            _ytQueue.Clear();
            _ytOrder.Clear();
            // A single video counts as a queue of one, so the progress text shows no queue
            // position.
            _ytQueueTotal = 1;
            _ytQueueDone = 0;
            StartYouTube(id, true);
        }

        public void RequestYouTubePlaylist(string listId, string startVideoId = null, int startIndex = 0)
        {
            if (!CanControl) return;
            if (YouTubeBusy) { ShowHint(Loc.T("cinema.yt.busy")); return; }
            ServerStartYouTubePlaylist(listId, startVideoId, startIndex);
        }

        private void ServerStartYouTubePlaylist(string listId, string startVideoId, int startIndex)
        {
            if (YouTubeBusy) return;
            // On a dedicated server the list is not read. Only the video named in the link is
            // fetched, and a bare playlist link does nothing.
            if (DedicatedServer.IsDedicated)
            {
                // На выделенном сервере список не читаем — берём только ролик из ссылки.
                if (startVideoId != null) ServerStartYouTube(startVideoId);
                return;
            }
            // The reader is created once and reused for later lists.
            if (_ytList is null) _ytList = new YouTubePlaylistReader();
            if (!_ytList.Start(listId, startVideoId, startIndex))
            {
                // A "no-tool" error gets its own hint; any other error is shown with its text for
                // 8 s.
                ShowHint(_ytList.Error == "no-tool" ? Loc.T("cinema.yt.notool") : Loc.T("cinema.yt.failed", _ytList.Error), 8f);
                return;
            }
            // Kept so a list that fails or comes back empty can still play the video from the
            // link.
            _ytFallbackVideo = startVideoId;
            _ytQueue.Clear();
            _ytOrder.Clear();
            // From here PollYouTubeList watches the reader every frame.
            _ytListWatching = true;
        }

        private bool YouTubeBusy
        {
            get
            {
                // Busy while a list is being read, while queued ids remain, or while a fetch is
                // running.
                return _ytListWatching || _ytQueue.Count > 0
                    || _youtube != null && _youtube.State == FetchState.Running;
            }
        }

        private bool StartYouTube(string id, bool select)
        {
            // The fetcher and the session folder are created on first use. CloseSessionDownloads
            // later hands the folder to cleanup.
            if (_youtube == null) _youtube = CreateFilmFetch();
            if (_sessionDownloads == null) _sessionDownloads = new CinemaSessionDownloads(CinemaPlaylist.Folder);
            if (!_youtube.Start(id, _sessionDownloads.Folder))
            {
                ShowHint(_youtube.Error == "no-tool" ? Loc.T("cinema.yt.notool") : Loc.T("cinema.yt.failed", _youtube.Error), 8f);
                return false;
            }
            // _youtubeWatching makes PollYouTube follow this fetch, and _ytSelectOnDone decides
            // whether its file is selected or only added.
            _youtubeWatching = true;
            _ytSelectOnDone = select;
            return true;
        }

        private IFilmFetch CreateFilmFetch()
        {
            // A dedicated server fetches through CinemaServerFetch with URL and token from config,
            // both null when no config is set.
            if (DedicatedServer.IsDedicated)
                return new CinemaServerFetch(_config != null ? _config.CinemaServerUrl : null,
                    _config != null ? _config.CinemaServerToken : null);
            return new YouTubeFetcher();
        }

        /// <summary>
        /// True while a fetch or a conversion is running in this process.
        /// </summary>
        private bool HasLocalDownload => _youtube != null && _youtube.State == FetchState.Running ||
            _converter != null && _converter.State == FetchState.Running;
        /// <summary>
        /// Also true on clients while the host publishes a progress of 0 or more.
        /// </summary>
        public bool HasDownload => HasLocalDownload || _hostPreparing.Value >= 0;

        public string DownloadText
        {
            get
            {
                // Priority: local fetch, then local conversion, then the text the host published.
                if (_youtube != null && _youtube.State == FetchState.Running) return YouTubeProgressText(_youtube.PercentDone);
                if (_converter != null && _converter.State == FetchState.Running)
                    return Loc.T("cinema.convert.progress", CinemaPlaylist.TitleFromFile(_converter.Source), _converter.PercentDone);
                return _hostPreparationText.Value;
            }
        }

        public float DownloadFraction
        {
            get
            {
                if (_youtube != null && _youtube.State == FetchState.Running) return _youtube.PercentDone / 100f;
                if (_converter != null && _converter.State == FetchState.Running) return _converter.PercentDone / 100f;
                // The host value -1 (idle) is clamped to 0.
                return Mathf.Max(0, _hostPreparing.Value) / 100f;
            }
        }

        private string YouTubeProgressText(int percent)
        {
            // With 5 queued and 2 done the text shows item 3 of 5. Min keeps it at 5 of 5 after
            // the last one completes.
            if (_ytQueueTotal <= 1) return Loc.T("cinema.yt.downloading", percent);
            return Loc.T("cinema.yt.queue", percent, Mathf.Min(_ytQueueDone + 1, _ytQueueTotal), _ytQueueTotal);
        }

        private void StartNextQueued(bool select)
        {
            // Dequeues until one fetch starts. Each id that fails to start counts as done so the
            // position stays right, and an exhausted queue simply ends.
            while (_ytQueue.Count > 0)
            {
                if (StartYouTube(_ytQueue.Dequeue(), select)) return;
                _ytQueueDone++;   // ролик не стартовал — засчитываем его и берём следующий
            }
        }

        private void PollYouTube()
        {
            PollYouTubeList();
            // There is nothing to do unless a started fetch is being watched.
            if (!_youtubeWatching || _youtube == null) return;
            switch (_youtube.State)
            {
                case FetchState.Running:
                    return;
                case FetchState.Done:
                    _youtubeWatching = false;
                    _ytQueueDone++;
                    // Clearing the cache makes Entries reload the list, so the new file appears.
                    _entries = null;
                    string title = CinemaPlaylist.TitleFromFile(_youtube.FileName);
                    // The order of finished files is what TryAutoNext follows.
                    _ytOrder.Add(_youtube.FileName);
                    if (_ytSelectOnDone)
                    {
                        RequestSelect(_youtube.FileName, title);
                    }
                    else
                    {
                        ShowHint(Loc.T("cinema.yt.added", title), 4f);
                    }
                    // Later queue items are only added, not selected.
                    StartNextQueued(false);
                    break;
                case FetchState.Failed:
                    _youtubeWatching = false;
                    _ytQueueDone++;
                    ShowHint(Loc.T("cinema.yt.failed", _youtube.Error), 8f);
                    // After a failure the select flag carries over, so if the first item fails,
                    // the next one to finish is selected instead.
                    StartNextQueued(_ytSelectOnDone);
                    break;
            }
        }

        private bool FallbackToSingleVideo()
        {
            // The fallback is used at most once because it is cleared before starting.
            string videoId = _ytFallbackVideo;
            _ytFallbackVideo = null;
            if (videoId is null) return false;
            _ytQueueTotal = 1;
            _ytQueueDone = 0;
            return StartYouTube(videoId, true);
        }

        private void PollYouTubeList()
        {
            if (!_ytListWatching || _ytList == null) return;
            switch (_ytList.State)
            {
                case FetchState.Running:
                    // The hint is renewed every frame while reading, so it stays up until the list
                    // finishes.
                    ShowHint(Loc.T("cinema.yt.listreading"), 1.5f);
                    return;
                case FetchState.Done:
                    _ytListWatching = false;
                    // An empty list falls back to the link's own video, if the link named one.
                    if (_ytList.Ids.Count == 0)
                    {
                        if (!FallbackToSingleVideo())
                            ShowHint(Loc.T("cinema.yt.listempty"), 6f);
                        return;
                    }
                    foreach (string id in _ytList.Ids) _ytQueue.Enqueue(id);
                    // The total becomes the whole list size, done is reset, and the first item
                    // starts with selection.
                    _ytQueueTotal = _ytQueue.Count;
                    _ytQueueDone = 0;
                    StartNextQueued(true);
                    break;
                case FetchState.Failed:
                    _ytListWatching = false;
                    if (!FallbackToSingleVideo())
                        ShowHint(Loc.T("cinema.yt.failed", _ytList.Error), 8f);
                    break;
            }
        }

        private void PollConversion()
        {
            // Conversion needs the video tools; without them nothing is polled.
            if (!PlatformCapabilities.HasVideoTools) return;
            if (_converter == null) _converter = new FilmConverter();
            switch (_converter.State)
            {
                case FetchState.Running:
                    return;
                case FetchState.Done:
                    _entries = null;
                    string fileName = _converter.FileName;
                    // A fresh converter replaces the finished one so the next pending file can
                    // start.
                    _converter = new FilmConverter();
                    ShowHint(Loc.T("cinema.convert.done", CinemaPlaylist.TitleFromFile(fileName)), 5f);
                    // The converted film is selected only if nothing is currently selected.
                    if (string.IsNullOrEmpty(_source.Value)) RequestSelect(fileName, CinemaPlaylist.TitleFromFile(fileName));
                    break;
                case FetchState.Failed:
                    // "no-tool" failures get no hint here; the start path below shows one for
                    // them.
                    if (_converter.Error != "no-tool")
                        ShowHint(Loc.T("cinema.convert.failed", _converter.Error), 8f);
                    // Failed sources are remembered for the life of this component and skipped on
                    // later scans.
                    _convertFailed.Add(_converter.Source ?? string.Empty);
                    _converter = new FilmConverter();
                    break;
                default:
                    // While idle, pending conversions are scanned at most once every 5 s.
                    if (Time.time < _nextConvertCheck) return;
                    _nextConvertCheck = Time.time + 5f;
                    foreach (string pending in CinemaPlaylist.PendingConversions())
                    {
                        if (_convertFailed.Contains(pending)) continue;
                        // Only the first pending source that has not failed is tried per scan; the
                        // break ends the loop whether or not it started.
                        if (!_converter.Start(pending, CinemaPlaylist.Folder))
                        {
                            _convertFailed.Add(pending);
                            if (_converter.Error == "no-tool") ShowHint(Loc.T("cinema.convert.notool"), 10f);
                        }
                        break;
                    }
                    break;
            }
        }

        /// <summary>Шаг к следующему/предыдущему фильму списка. Сразу на сервер — экран ответит,
        /// когда источник сменится.</summary>
        public bool RequestStep(int direction)
        {
            IReadOnlyList<CinemaEntry> entries = Entries;
            if (entries.Count == 0) return false;
            // If the current source is in the list, the cursor snaps to it; otherwise the previous
            // cursor is kept.
            int current = IndexOfSource(_source.Value);
            if (current >= 0) _cursor = current;
            // With 5 entries and no cursor, +1 gives (-1+1+5)%5 = 0, the first entry, and -1 gives
            // (0-1+5)%5 = 4, the last. From 4, +1 wraps to 0. Adding Count keeps the sum
            // non-negative.
            _cursor = ((_cursor < 0 ? (direction > 0 ? -1 : 0) : _cursor) + direction + entries.Count) % entries.Count;
            CinemaEntry entry = entries[_cursor];
            // Returns true once the request is sent; the screen changes only when the server
            // accepts it.
            RequestSelect(entry.Source, entry.Title);
            return true;
        }
        #endregion
    }
}
