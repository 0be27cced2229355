/*
 * Client playback. Load resolves the selected source to a local path or asks FilmTransfer to fetch
 * it from the host. PollDownload follows the transfer and can start the partial file early. Drive
 * keeps the VideoPlayer at the shared expected position by seeking, and pauses at the edge of the
 * downloaded data. Player callbacks set the _prepared, _progressive, _buffering, _hitPartialEnd
 * and _failed flags, which every Load resets and which Drive and RefreshLabel read to pick the
 * status text and splash.
 */
using MineRex.Core;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Video;

namespace MineRex.Cinema
{
    // Загрузка, докачка и воспроизведение на клиенте.
    public sealed partial class CinemaScreen
    {
        #region статус/строка

        /// <summary>
        /// Linear search by exact source match; returns -1 when absent.
        /// </summary>
        private int IndexOfSource(string source)
        {
            IReadOnlyList<CinemaEntry> entries = Entries;
            for (int i = 0; i < entries.Count; i++)
                if (entries[i].Source == source) return i;
            return -1;
        }

        private void Load(string source)
        {
            // The source is recorded first, so Update does not reload it every frame even when
            // loading fails.
            _loadedSource = source;
            _autoNextDone = false;
            _finishedAt = -1f;
            _prepared = false;
            _missing = false;
            _failed = false;
            _downloading = false;
            _downloadError = null;
            _progressive = false;
            _progressiveGaveUp = false;
            _buffering = false;
            _hitPartialEnd = false;
            // Forced seek, so the new film jumps to the shared time once prepared.
            _forceSeek = true;
            _seekSettleUntil = 0f;
            // Without a player, only the flags are reset.
            if (_video == null) return;

            _video.Stop();
            // A black frame replaces the previous film while the new one loads.
            ClearScreen();
            if (string.IsNullOrEmpty(source)) return;

            // ForceDownload skips the local lookup, so the file is fetched from the host.
            string url = _transfer != null && _transfer.ForceDownload ? null : CinemaPlaylist.Resolve(source);

            // Файла нет локально — докачиваем его у хоста.
            if (url is null && _transfer != null && CinemaPlaylist.IsPlayableFile(source))
            {
                // Only playable files are requested; any other unresolved source is marked
                // missing.
                _downloading = true;
                _transfer.Request(source);
                return;
            }

            if (url is null)
            {
                _missing = true;
                return;
            }

            StartVideo(url);
        }

        private void StartVideo(string url)
        {
            _video.source = VideoSource.Url;
            _video.url = url;
            // Prepare is asynchronous, and OnPrepared or OnError reports the result.
            _video.Prepare();
        }

        private void PollDownload()
        {
            // Transfer state for another film is ignored.
            if (_transfer.Name != _loadedSource) return;
            if (_transfer.State == FilmTransferState.Ready)
            {
                _downloading = false;
                _buffering = false;
                // If the partial file is prepared and has not run out, the player keeps it and
                // only seeks again to the shared time.
                if (_progressive && _prepared && !_hitPartialEnd)
                {
                    // Плеер уже играет частичный файл — только перематываем к общему времени.
                    _progressive = false;
                    _forceSeek = true;
                    return;
                }
                // If playback hit the partial end, the player is stopped and restarted on the
                // complete file.
                if (_hitPartialEnd)
                {
                    _hitPartialEnd = false;
                    _prepared = false;
                    _video.Stop();
                }
                _progressive = false;
                StartVideo(_transfer.ReadyPath);
                return;
            }
            if (_transfer.State == FilmTransferState.Failed)
            {
                _downloading = false;
                _missing = true;
                _downloadError = _transfer.Error;
                // A failed transfer also abandons partial playback and blanks the screen.
                if (_progressive)
                {
                    _progressive = false;
                    _prepared = false;
                    _video.Stop();
                    ClearScreen();
                }
                return;
            }
            // Progressive play starts once min(total, 4194304) bytes have arrived. A 100 MB film
            // starts at 4194304 bytes, while a 3 MB one waits until it is complete. After a
            // progressive error it is not tried again.
            if (!_progressive && !_progressiveGaveUp && _transfer.State == FilmTransferState.Downloading
                && _transfer.ReceivedBytes >= Math.Min(_transfer.TotalBytes, ProgressiveStartBytes))
            {
                // Скачано достаточно — начинаем играть частичный файл.
                _progressive = true;
                _buffering = false;
                StartVideo(_transfer.PartialPath);
            }
        }

        /// <summary>Сколько фильма в частичном файле, считанное по битрейту полного.</summary>
        private float DownloadedSeconds()
        {
            if (_transfer == null || _transfer.TotalBytes <= 0 || _video == null) return 0f;
            // The received fraction times the full length, minus 3%: 600 s with half received
            // gives 600 × 0.5 × 0.97 = 291 s.
            return (float)_video.length * _transfer.ReceivedBytes / _transfer.TotalBytes * 0.97f;
        }

        private void OnPrepared(VideoPlayer player)
        {
            // Fits the screen and texture to the video, then marks it ready and forces a seek to
            // the shared time.
            FitProjection(player);
            _prepared = true;
            _forceSeek = true;
            // Длину сообщает только хост: у него есть и сервер, и плеер.
            if (IsServerInitialized && IsClientInitialized) ServerLengthRpc(_loadedSource, (float)player.length);
        }

        private void FitProjection(VideoPlayer player)
        {
            if (_screen == null || player.width == 0 || player.height == 0) return;

            float pixel = player.pixelAspectRatioDenominator > 0
                ? (float)player.pixelAspectRatioNumerator / player.pixelAspectRatioDenominator
                : 1f;
            float aspect = player.width * pixel / player.height;

            Vector3 scale = CinemaProjection.FitScale(_screenFrameScale, aspect);
            _screen.transform.localScale = scale;
            _screen.transform.localPosition = _screenFramePosition + Vector3.up * ((_screenFrameScale.y - scale.y) * 0.5f);

            Vector2Int size = CinemaProjection.TextureSize(
                Mathf.RoundToInt(player.width * pixel),
                (int)player.height,
                _config != null ? _config.MaxVideoTextureSize : _textureWidth);
            if (_texture.width != size.x || _texture.height != size.y)
            {
                player.targetTexture = null;
                _texture.Release();
                _texture.width = size.x;
                _texture.height = size.y;
                _texture.Create();
                player.targetTexture = _texture;
            }

            player.aspectRatio = VideoAspectRatio.Stretch;
            GetComponent<CinemaAmbilight>()?.RefreshLayout();
        }

        private void OnReachedEnd(VideoPlayer player)
        {
            // Частичный файл кончился раньше фильма — его концом считать нельзя:
            // стоим и ждём, пока докачка не уйдёт вперёд.
            if (_progressive && _downloading)
            {
                // Otherwise the event is ignored, and the film's end comes from the shared clock.
                _hitPartialEnd = true;
                _buffering = true;
                _video.Pause();
            }
        }

        private void OnError(VideoPlayer player, string message)
        {
            if (_progressive)
            {
                // Плеер не открыл растущий файл — дальше качает обычная ветка.
                _progressive = false;
                // _progressiveGaveUp stops PollDownload from trying the partial file again; the
                // complete file starts once the transfer is ready.
                _progressiveGaveUp = true;
                _prepared = false;
                return;
            }
            // Any other error marks the film failed, which RefreshLabel shows and HasPicture
            // excludes.
            _failed = true;
            _prepared = false;
            Debug.LogWarning($"[Cinema] видео не открылось: {message}");
        }

        /// <summary>Держим плеер у общего времени: при расхождении — перемотка,
        /// а не плавная поправка скорости.</summary>
        private void Drive()
        {
            // The expected position comes from the local anchor copy and drives both buffering and
            // seeking below.
            float position = ExpectedPosition;
            bool shouldPlay = _playing.Value;

            if (_progressive)
            {
                float downloaded = DownloadedSeconds();
                if (_hitPartialEnd)
                {
                    // Докачалось с запасом — перезапускаем растущий файл.
                    if (downloaded - BufferResume > (float)_video.time)
                    {
                        // The restart waits until the estimate is 8 s (BufferResume) past the
                        // player's current time; Drive does nothing else meanwhile.
                        _hitPartialEnd = false;
                        _buffering = false;
                        _prepared = false;
                        _video.Stop();
                        StartVideo(_transfer.PartialPath);
                    }
                    return;
                }
                // Hysteresis: buffering starts within 2 s of the downloaded edge and ends only
                // with 8 s of margin. With 100 s downloaded it pauses past 98 s, and resumes once
                // the estimate exceeds the position by more than 8 s.
                if (!_buffering && position > downloaded - BufferMargin)
                {
                    // Дошли до края скачанного — ждём.
                    _buffering = true;
                    if (_video.isPlaying) _video.Pause();
                }
                else if (_buffering && position < downloaded - BufferResume)
                {
                    _buffering = false;
                    // Leaving buffering forces a seek to catch up with the shared time.
                    _forceSeek = true;
                }
                if (_buffering) return;
            }

            float limit = _config != null ? _config.DriftLimit : 0.6f;
            // Drift seeks are suppressed for 1.2 s after each seek and while the shared state is
            // paused.
            bool drifted = Time.time >= _seekSettleUntil
                && shouldPlay && CinemaClock.NeedsSeek((float)_video.time, position, limit);

            // Any seek needs a difference above 0.05 s, so a forced seek to the time already shown
            // is skipped.
            if ((_forceSeek || drifted) && Mathf.Abs((float)_video.time - position) > SeekEpsilon)
            {
                _forceSeek = false;
                bool wasPlaying = _video.isPlaying;
                if (wasPlaying) _video.Pause();
                _seekSettleUntil = Time.time + SeekSettle;
                _video.time = position;
                // Should play: it plays at the new time. Should pause after playing: it stays
                // paused. Should pause and was not playing: Play then Pause, ending paused at the
                // new time.
                if (shouldPlay || !wasPlaying) _video.Play();
                if (!shouldPlay) _video.Pause();
                return;
            }

            // The force flag is cleared even when no seek was needed.
            _forceSeek = false;

            // Otherwise only the play or pause state follows the shared flag.
            if (shouldPlay && !_video.isPlaying) _video.Play();
            if (!shouldPlay && _video.isPlaying) _video.Pause();
        }

        /// <summary>Чёрный кадр вместо прежнего фильма.</summary>
        private void ClearScreen()
        {
            if (_texture == null) return;
            // The previously active RenderTexture is restored after clearing.
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = _texture;
            GL.Clear(true, true, Color.black);
            RenderTexture.active = previous;
        }

        private void RefreshLabel()
        {
            if (_label == null) return;

            string text;
            // Priority: hint, host preparation text, idle, download, missing, failed, loading,
            // then the paused or playing state.
            if (Time.time < _hintUntil)
            {
                text = _hint;
            }
            else if (!string.IsNullOrEmpty(_hostPreparationText.Value))
            {
                text = _hostPreparationText.Value;
            }
            else if (string.IsNullOrEmpty(_source.Value))
            {
                // With no source, the host shows its own download text, while clients show host
                // progress or idle.
                text = CanControl && HasDownload
                    ? DownloadText
                    : _hostPreparing.Value >= 0 ? Loc.T("cinema.hostpreparing", _hostPreparing.Value) : Loc.T("cinema.idle");
            }
            else if (_downloading && (!_progressive || !_prepared || _buffering))
            {
                // During partial playback this shows only before the player is prepared or while
                // buffering.
                text = _transfer.State == FilmTransferState.Downloading
                    ? Loc.T("cinema.downloading", Mathf.FloorToInt(_transfer.Progress * 100f))
                    : _transfer.State == FilmTransferState.Verifying ? Loc.T("cinema.verifying") : Loc.T("cinema.loading");
            }
            else if (_missing)
            {
                text = (_downloadError != null ? Loc.T("cinema.downloadfailed", _downloadError) : Loc.T("cinema.nofile")) + "\n" + _source.Value;
            }
            else if (_failed)
            {
                text = Loc.T("cinema.failed");
            }
            else if (!_prepared)
            {
                text = Loc.T("cinema.loading");
            }
            else
            {
                text = _playing.Value ? string.Empty : Loc.T("cinema.paused");
                // On the host while paused, the number of viewers still loading this source is
                // appended.
                int stalled = CanControl && _transfer != null && !_playing.Value
                    ? _transfer.LoadingViewers(_source.Value) : 0;
                if (stalled > 0) text += "\n" + Loc.T("cinema.viewersloading", stalled);
            }
            // The splash covers no source, not yet prepared, missing and failed.
            bool splash = string.IsNullOrEmpty(_source.Value) || !_prepared || _missing || _failed;
            SetSplash(splash);
            // Заставка — название зала первой строкой.
            if (splash) text = "<size=150%><color=#F2B83A>" + Loc.T("cinema.title") + "</color></size>"
                + (string.IsNullOrEmpty(text) ? string.Empty : "\n" + text);
            if (_label.text != text) _label.text = text;
            // The plate is hidden on the splash and shown behind ordinary text.
            UpdatePlate(splash ? string.Empty : text);
        }

        private void SetSplash(bool show)
        {
            // Only changes are applied.
            if (show == _splashShown) return;
            _splashShown = show;
            _label.fontSize = show ? SplashFontSize : LabelFontSize;
            _label.transform.localPosition = show ? _labelCenter : _labelBottom;
            // Подложку пересчитать заново.
            _plateText = null;
            // The splash image is copied into the screen texture when it is shown.
            if (show && _texture != null) Graphics.Blit(Splash(), _texture);
        }

        private static Texture2D Splash()
        {
            // One texture is shared by all screens, built on first use and flagged
            // HideAndDontSave.
            if (_splash != null) return _splash;
            _splash = new Texture2D(SplashWidth, SplashHeight, TextureFormat.RGBA32, false)
            {
                name = "CinemaSplash",
                hideFlags = HideFlags.HideAndDontSave,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            Color top = new Color(0.16f, 0.1f, 0.26f);
            Color bottom = new Color(0.03f, 0.03f, 0.07f);
            Color frame = new Color(0.85f, 0.62f, 0.2f);
            Color[] pixels = new Color[SplashWidth * SplashHeight];
            for (int y = 0; y < SplashHeight; y++)
            {
                // Row 0 is the bottom in Unity textures, so the gradient runs from the bottom
                // colour at y 0 to the top colour at y 35.
                Color row = Color.Lerp(bottom, top, y / (float)(SplashHeight - 1));
                for (int x = 0; x < SplashWidth; x++)
                {
                    // A one-pixel frame inset by one pixel from each edge.
                    bool border = x == 1 || y == 1 || x == SplashWidth - 2 || y == SplashHeight - 2;
                    pixels[y * SplashWidth + x] = border ? frame : row;
                }
            }
            _splash.SetPixels(pixels);
            _splash.Apply();
            return _splash;
        }
        #endregion
    }
}
