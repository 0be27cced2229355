/*
 * Server-side control requests and the shared playback clock. Any client may call the select,
 * toggle, seek and length RPCs, but only the host connection may toggle, seek or report a length,
 * and a non-host selection must be a link. Each accepted change goes through ServerAnchor, which
 * writes an anchored position, a playing flag and counters into SyncVars. Update runs ServerTick
 * on the server and publishes host download status. On every client it rebases a local clock from
 * those SyncVars and steers the video player toward it.
 */
using MineRex.Core;
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;

namespace MineRex.Cinema
{
    // Серверные RPC управления и синхронизация.
    public sealed partial class CinemaScreen
    {
        /// <summary>
        /// Ownership is not required, so any connected client can call this; the checks inside
        /// decide what is accepted.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void ServerSelectRpc(string source, string title, NetworkConnection caller = null)
        {
            // Хост выбирает с любого экрана; обычные зрители — только ссылку.
            bool hostPick = caller != null && caller.IsLocalClient;
            // The link length limit falls back to 1000 characters when no config is assigned.
            int maxLink = _config != null ? _config.MaxLinkLength : 1000;
            // A non-host caller is rejected unless the source is a link, while the host may also
            // pick local list files.
            if (!hostPick && !CinemaPlaylist.IsLink(source ?? string.Empty)) return;
            // Both paths must still pass source validation against the same length limit.
            if (!CinemaPlaylist.IsValidSource(source, maxLink)) return;
            ServerApplySelect(source, title);
        }

        /// <summary>
        /// Shared by the select RPC and by submitted file links. It clears the server length, so
        /// the previous film's length is not used until the host reports the new one. It then
        /// publishes source and title and anchors playback as playing from the stored resume point,
        /// or 0 when there is none.
        /// </summary>
        private void ServerApplySelect(string source, string title)
        {
            _length = 0f;
            _source.Value = source;
            // Titles are capped at 120 characters, so a 200-character title keeps only its first
            // 120.
            _title.Value = title.Length > 120 ? title.Substring(0, 120) : title;
            float resume = CinemaResume.Get(source);
            // The hint appears only when a resume point above zero is stored for this source.
            if (resume > 0f) ShowHint(Loc.T("cinema.resume", CinemaResume.Format(resume)), 5f);
            ServerAnchor(true, resume, true);
        }

        [ServerRpc(RequireOwnership = false)]
        private void ServerTogglePlayRpc(NetworkConnection caller = null)
        {
            // Only the host may toggle, and only while a source is selected.
            if (!IsHost(caller) || string.IsNullOrEmpty(_source.Value)) return;
            float position = ServerPosition();
            bool finished = CinemaClock.IsFinished(position, _length);
            // Flips the playing flag. Resuming a finished film restarts it from 0, while pausing
            // at 37.2 s anchors at 37.2 s.
            ServerAnchor(!_playing.Value, !_playing.Value && finished ? 0f : position, true);
        }

        [ServerRpc(RequireOwnership = false)]
        private void ServerSeekRpc(float target, NetworkConnection caller = null)
        {
            if (!IsHost(caller) || string.IsNullOrEmpty(_source.Value)) return;
            // NaN passes straight through Mathf.Clamp, so it is dropped here.
            if (float.IsNaN(target)) return;
            // Цель приходит по сети — держим её в пределах фильма.
            float ceiling = _length > 0f ? _length - 0.1f : float.MaxValue;
            // The upper bound is 0.1 s before the end once the length is known, otherwise there is
            // none. With a length of 100, a target of 150 becomes 99.9 and -3 becomes 0, and the
            // playing state is kept.
            ServerAnchor(_playing.Value, Mathf.Clamp(target, 0f, Mathf.Max(0f, ceiling)), true);
        }

        [ServerRpc(RequireOwnership = false)]
        private void ServerLengthRpc(string source, float length, NetworkConnection caller = null)
        {
            // A report for a source other than the current one is ignored, so a late report from
            // the previous film cannot overwrite the length.
            if (!IsHost(caller) || source != _source.Value) return;
            // Zero, negative, NaN and infinite lengths are dropped, leaving _length at 0, which
            // means unknown.
            if (length <= 0f || float.IsNaN(length) || float.IsInfinity(length)) return;
            _length = length;
        }

        #region синхронизация

        private float ServerPosition()
        {
            // The current position comes from the anchored position plus the seconds since
            // _serverAnchorTime, passed to CinemaClock with the playing flag and length.
            return CinemaClock.Position(_anchorPosition.Value, Time.time - _serverAnchorTime, _playing.Value, _length);
        }

        /// <summary>Точка отсчёта. Command растёт при явной команде —
        /// по нему клиенты перематывают сразу, а не ждут расхождения.</summary>
        private void ServerAnchor(bool playing, float position, bool command)
        {
            _anchorPosition.Value = position;
            _playing.Value = playing;
            // _serverAnchorTime is server-local and is what ServerPosition measures from; clients
            // keep their own time in _localAnchorTime instead.
            _serverAnchorTime = Time.time;
            // Every anchor bumps _stamp so clients re-read it, but only commands bump _command,
            // which makes clients seek at once.
            _stamp.Value++;
            if (command) _command.Value++;
            // Resume points are saved on every command, and on periodic anchors only when 5 s have
            // passed since the last save. With a 2 s refresh after a save at 0 s, the anchors at 2
            // and 4 s skip the save and the one at 6 s saves.
            if (!string.IsNullOrEmpty(_source.Value) && (command || Time.time - _lastResumeSave >= ResumeSaveSeconds))
            {
                _lastResumeSave = Time.time;
                CinemaResume.Set(_source.Value, position, _length);
            }
        }

        private void ServerTick()
        {
            // Only a playing film needs ticking, because a paused anchor stays valid.
            if (!_playing.Value) return;
            float now = ServerPosition();
            if (CinemaClock.IsFinished(now, _length))
            {
                // At the end the server pauses and anchors exactly at the length as a command;
                // TryAutoNext later reads this anchor.
                ServerAnchor(false, _length, true);
                return;
            }
            // A re-anchor every RefreshSeconds (2 s without config) keeps clients rebased. It is
            // not a command, so clients seek only if they drift.
            if (Time.time - _serverAnchorTime >= (_config != null ? _config.RefreshSeconds : 2f))
                ServerAnchor(true, now, false);
        }

        private void Update()
        {
            if (_audio != null)
            {
                // Inside the cabin or while seated the sound turns non-spatial. The blend moves at
                // 2 per second, so a full switch takes 0.5 s.
                float blend = _cabin || _seatListening ? 0f : 1f;
                _audio.spatialBlend = Mathf.MoveTowards(_audio.spatialBlend, blend, BlendSpeed * Time.deltaTime);
            }
            // Volume is the config volume, times Duck only outside the cabin, times the player's
            // cinema setting, which is 1 when there are no settings.
            if (_audio != null && _config != null)
                // Громкость кинозала — своя, из настроек игрока.
                _audio.volume = _config.Volume * (_cabin ? 1f : Duck) * (SettingsService.CurrentOrNull()?.CinemaVolume ?? 1f);

            // Audio is updated before this return, so it keeps working before the object is
            // spawned.
            if (!IsNetworkSpawned) return;
            // Only the server advances the shared clock.
            if (IsServerInitialized) ServerTick();

            RefreshNowPlaying();

            // Host-only work: auto-next, download and conversion polling, and publishing
            // preparation status to clients.
            if (CanControl)
            {
                TryAutoNext();
                PollYouTube();
                PollConversion();
                bool locallyPreparing = HasLocalDownload;
                // Progress is published as a whole percent, or -1 when nothing is being prepared;
                // a fraction of 0.537 gives 53.
                int progress = locallyPreparing
                    ? Mathf.Clamp(Mathf.FloorToInt(DownloadFraction * 100f), 0, 100)
                    : -1;
                // The SyncVars are assigned only when the value changes, not every frame.
                if (_hostPreparing.Value != progress) _hostPreparing.Value = progress;
                // While a YouTube list is being read, that status wins; otherwise the download
                // text is used, or an empty string.
                string status = _ytListWatching ? Loc.T("cinema.yt.listreading") : locallyPreparing ? DownloadText : string.Empty;
                if (_hostPreparationText.Value != status) _hostPreparationText.Value = status;
            }

            // Everything below is client playback, so a server without a local client stops here.
            if (!IsClientInitialized) return;

            // A new stamp rebases the local clock to this frame's time, so ExpectedPosition runs
            // from the fresh anchor.
            if (_stamp.Value != _seenStamp)
            {
                _seenStamp = _stamp.Value;
                _localAnchorPosition = _anchorPosition.Value;
                _localAnchorTime = Time.time;
            }
            // A new command count makes Drive seek at once instead of waiting for drift.
            if (_command.Value != _seenCommand)
            {
                _seenCommand = _command.Value;
                _forceSeek = true;
            }

            // A changed source triggers a full reload, and Load resets the per-film state.
            if (_source.Value != _loadedSource) Load(_source.Value);
            // PollDownload runs only while a transfer is pending, and Drive only once the player
            // has reported it is prepared.
            if (_downloading) PollDownload();
            if (_prepared) Drive();

            RefreshLabel();
        }
        #endregion
    }
}
