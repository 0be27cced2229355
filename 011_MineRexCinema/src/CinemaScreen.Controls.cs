/*
 * Entry points for controlling the screen from the UI and for turning pasted text into films. A
 * non-host client sends links to the server. The server checks them again and routes YouTube
 * video, playlist and video-in-playlist links to the download queue, and any other valid link to
 * direct selection. The host parses pasted text locally, and toggle and seek requests go to the
 * host-only RPCs.
 */
using MineRex.Core;
using FishNet.Connection;
using FishNet.Object;
using System;
using UnityEngine;

namespace MineRex.Cinema
{
    // Запросы управления и приём ссылок.
    public sealed partial class CinemaScreen
    {
        /// <summary>
        /// Ссылку от игрока проверяем локально и передаём серверу.
        /// </summary>
        public void RequestSubmitLink(string url)
        {
            // Null becomes empty and the text is trimmed before the same check the server repeats.
            string s = (url ?? string.Empty).Trim();
            int maxLink = _config != null ? _config.MaxLinkLength : 1000;
            // This local check only saves a round trip; the server runs IsRecognizedLink again
            // when the link arrives.
            if (IsRecognizedLink(s, maxLink))
            {
                ServerSubmitLinkRpc(s);
                ShowHint(Loc.T("cinema.link.requested"));
                return;
            }
            ShowHint(Loc.T("cinema.nolink"));
        }

        /// <summary>
        /// Ссылка на ролик или плейлист YouTube либо допустимая ссылка на файл.
        /// </summary>
        internal static bool IsRecognizedLink(string text, int max)
        {
            if (string.IsNullOrWhiteSpace(text) || text.Length > max) return false;
            // && binds tighter than ||, so a non-YouTube text must be both a link and a valid
            // source.
            return YouTubeLink.TryParse(text, out _)
                || YouTubeLink.TryParsePlaylist(text, out _)
                || YouTubeLink.TryParseInPlaylist(text, out _, out _, out _)
                || CinemaPlaylist.IsLink(text) && CinemaPlaylist.IsValidSource(text, max);
        }

        [ServerRpc(RequireOwnership = false)]
        private void ServerSubmitLinkRpc(string url, NetworkConnection caller = null)
        {
            // Any active client may submit, not only the host. The text is trimmed and validated
            // again because it arrives over the network.
            if (caller == null || !caller.IsActive) return;
            int maxLink = _config != null ? _config.MaxLinkLength : 1000;
            string s = (url ?? string.Empty).Trim();
            if (!IsRecognizedLink(s, maxLink)) return;
            // The video-in-playlist form is tried first, so a link that would also match the
            // single-video or playlist parsers goes the playlist route, starting at its video.
            if (YouTubeLink.TryParseInPlaylist(s, out string byListVideoId, out string byListId, out int byListIndex))
            {
                ServerStartYouTubePlaylist(byListId, byListVideoId, byListIndex);
                return;
            }
            if (YouTubeLink.TryParse(s, out string videoId))
            {
                // ServerStartYouTube returns without a hint while a download is busy, so the
                // sender sees only the earlier "requested" hint.
                ServerStartYouTube(videoId);
                return;
            }
            if (YouTubeLink.TryParsePlaylist(s, out string listId))
            {
                // A bare playlist starts at index 0 with no fallback video.
                ServerStartYouTubePlaylist(listId, null, 0);
                return;
            }
            // Any remaining link is selected directly, with the link itself as the title.
            ServerApplySelect(s, s);
        }

        #region управление

        public void RequestSelect(string source, string title)
        {
            // Nulls become empty strings before the RPC, and the server decides whether the source
            // is accepted.
            ServerSelectRpc(source ?? string.Empty, title ?? string.Empty);
        }

        public void RequestTogglePlay()
        {
            // Пока фильма нет, кнопка выбирает следующий из списка.
            if (string.IsNullOrEmpty(_source.Value))
            {
                // With nothing selected, the button steps to the next list entry. RequestStep
                // returns false only when the list is empty.
                if (!RequestStep(1)) ShowHint(Loc.T("cinema.nofilms"));
                return;
            }
            ServerTogglePlayRpc();
        }

        public void RequestSeekBy(float seconds)
        {
            if (string.IsNullOrEmpty(_source.Value))
            {
                ShowHint(Loc.T("cinema.idle"));
                return;
            }
            // The target is this client's expected position plus the offset, and the server clamps
            // it to the film. Seeking back 10 s from 4 s asks for -6 and lands at 0.
            ServerSeekRpc(ExpectedPosition + seconds);
        }

        public void PasteFromClipboard()
        {
            string pasted = (GUIUtility.systemCopyBuffer ?? string.Empty).Trim();

            // Клиент отдаёт ссылку серверу.
            if (!CanControl)
            {
                // Non-hosts skip the tool check below because only the host downloads.
                RequestSubmitLink(pasted);
                return;
            }
            // Без yt-dlp и ffmpeg видео не скачать.
            if (!PlatformCapabilities.HasVideoTools)
            {
                ShowHint(Loc.T("cinema.platform_unavailable"), 6f);
                return;
            }
            // As on the server, the video-in-playlist form is tried before the single-video and
            // playlist forms.
            if (YouTubeLink.TryParseInPlaylist(pasted, out string byListVideoId, out string byListId, out int byListIndex))
            {
                RequestYouTubePlaylist(byListId, byListVideoId, byListIndex);
                return;
            }
            if (YouTubeLink.TryParse(pasted, out string id))
            {
                RequestYouTube(id);
                return;
            }
            if (YouTubeLink.TryParsePlaylist(pasted, out string playlistId))
            {
                RequestYouTubePlaylist(playlistId);
                return;
            }
            if (CinemaPlaylist.IsLink(pasted))
            {
                // A plain link goes through the select RPC, where the host may choose any valid
                // source.
                RequestSelect(pasted, pasted);
                return;
            }
            ShowHint(Loc.T("cinema.nolink"));
        }
        #endregion
    }
}
