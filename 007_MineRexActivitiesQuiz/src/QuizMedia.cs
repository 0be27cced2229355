/*
 * Shows the current question's picture on a side screen and plays its sound on every peer by
 * polling the activity's image and audio paths each frame. Only file names travel over the
 * network. Each peer looks first in its own copy of the pack, then in the local cache, and
 * otherwise asks the host once through a server RPC. The host checks the name against the current
 * question and sends the file back in chunks through a target RPC. The guest reassembles the
 * chunks with QuizMediaTransfer and writes them into the cache, where the next frame's lookup
 * finds them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using MineRex.Core;
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;
using UnityEngine.Networking;

namespace MineRex.Activities.Quiz
{
    /// <summary>
    /// Картинка и звук текущего вопроса телевизора. Файлы живут на хосте, а у
    /// гостя их могло не быть вовсе — тогда сервер пересылает их сам, кусками.
    /// </summary>
    /// <remarks>
    /// Сеть шлёт только имя файла. Порядок такой: есть у себя (свой пак) — играем;
    /// нет — берём из кэша, который уже копился раньше; кэша нет — просим файл
    /// у хоста и показываем, когда он придёт.
    ///
    /// Файл пересылается целиком по надёжному каналу, мимо папок, прав и формата
    /// пути хоста.</remarks>
    public sealed class QuizMedia : NetworkBehaviour
    {
        /// <summary>
        /// Supplies the pack id, the current image and audio paths and the spawn state; without it
        /// Update does nothing.
        /// </summary>
        [SerializeField] private QuizActivity _activity;
        [Tooltip("Боковой экран для картинки (Quad)")]
        [SerializeField] private Renderer _imageRenderer;
        [SerializeField] private AudioSource _audioSource;

        /// <summary>Корень кэша картинок и звуков с хоста: маршрут<br/>
        /// <c>&lt;папка данных&gt;/Cache/quiz-media/&lt;id пака&gt;/&lt;имя файла&gt;</c>.</summary>
        public static string CacheRoot =>
            Path.Combine(Application.persistentDataPath, "Cache", "quiz-media");

        /// <summary>
        /// Both texture slots are set so that a material whose shader reads either property name
        /// gets the picture.
        /// </summary>
        private static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        /// <summary>
        /// Partly received files, keyed "packId/relative"; an entry is dropped as soon as its file
        /// is complete.
        /// </summary>
        private readonly Dictionary<string, QuizMediaTransfer> _incoming = new Dictionary<string, QuizMediaTransfer>();
        /// <summary>
        /// Keys already asked of the host. Nothing removes them, so each pack/file pair is
        /// requested at most once for the life of this component.
        /// </summary>
        private readonly HashSet<string> _requested = new HashSet<string>();
        private MaterialPropertyBlock _block;
        private Texture2D _texture;
        private AudioClip _clip;
        /// <summary>
        /// Paths last applied, compared with the activity's paths every frame; an empty string
        /// means nothing is shown or played.
        /// </summary>
        private string _shownImage = string.Empty;
        private string _playedAudio = string.Empty;

        public bool IsImageShown =>
            _imageRenderer != null && _imageRenderer.enabled && _texture != null;

        public bool IsAudioPlaying =>
            _audioSource != null && _audioSource.isPlaying;

        /// <summary>
        /// The screen stays hidden until a picture has actually loaded.
        /// </summary>
        public override void Awake()
        {
            base.Awake();
            HideImage();
        }

        private void HideImage()
        {
            if (_imageRenderer != null)
            {
                _imageRenderer.enabled = false;
            }
        }

        private bool IsNetworkSpawned =>
            _activity != null && _activity.IsNetworkSpawned;

        /// <summary>
        /// Polling, not events: any change of the activity's paths, including to empty, is picked
        /// up on the next frame.
        /// </summary>
        private void Update()
        {
            if (!IsNetworkSpawned)
            {
                return;
            }

            UpdateImage(_activity.ImagePath);
            UpdateAudio(_activity.AudioPath);
        }

        /// <summary>
        /// Returns a full path or null. For pack "p1" and "img/a.png" it tries the pack's own
        /// folder first, then CacheRoot/p1/img/a.png. An empty pack id or path yields null.
        /// </summary>
        private string FindLocal(string relative)
        {
            string packId = _activity.PackId;
            if (string.IsNullOrEmpty(packId) || string.IsNullOrEmpty(relative))
            {
                return null;
            }

            // 1) свой пак — файл уже на месте;
            if (QuizPackLibrary.GetOrCreate().TryGet(packId, out QuizPackInfo info))
            {
                string own = QuizMediaLoader.Resolve(info.Folder, relative);
                if (own != null && File.Exists(own))
                {
                    return own;
                }
            }

            // 2) кэш — копился из прошлых вопросов с хостом.
            string cached = QuizMediaTransfer.CachePath(CacheRoot, packId, relative);
            // CachePath returns null for an unusable pack id or a path leading out of the cache
            // root, which counts as not found.
            return cached != null && File.Exists(cached) ? cached : null;
        }

        /// <summary>
        /// The host reads from its own pack folder and never requests from itself. HashSet.Add
        /// returns false for a key already sent, so repeated frames don't resend the RPC.
        /// </summary>
        private void RequestFromServer(string relative)
        {
            string key = _activity.PackId + "/" + relative;
            if (IsServerInitialized || !_requested.Add(key))
            {
                return;
            }

            // На сервере файл всегда должен быть свой — если этого нет, раздавать нечего.
            Debug.Log("[Activity] quiz: файла «" + relative + "» нет — прошу у хоста.", this);
            ServerRequestMediaRpc(relative);
        }

        private void UpdateImage(string image)
        {
            if (image == _shownImage)
            {
                return;
            }

            // An empty path means "clear the screen": local stays null and the code below hides
            // the renderer.
            string local = string.IsNullOrEmpty(image) ? null : FindLocal(image);
            if (!string.IsNullOrEmpty(image) && local == null)
            {
                RequestFromServer(image);
                // The old picture is hidden and the shown path reset, so the next frame retries and
                // picks the file up from the cache once it is written.
                HideImage();
                // Clearing the shown path means a later frame retries the lookup once the file has
                // arrived in the cache.
                _shownImage = string.Empty;
                return;
            }

            // From here the path counts as handled even if loading fails, so a broken file is not
            // retried every frame.
            _shownImage = image;
            if (_texture != null)
            {
                // The previous texture is destroyed before a new one is made; otherwise each
                // question would leak one texture.
                Destroy(_texture);
                _texture = null;
            }

            if (_imageRenderer == null)
            {
                return;
            }

            if (local != null)
            {
                // On failure the texture stays null, so the renderer is disabled just below.
                _texture = QuizMediaLoader.LoadTexture(local, out string error);
                if (_texture == null)
                {
                    Debug.LogWarning("[Activity] quiz: " + error, this);
                }
            }

            _imageRenderer.enabled = _texture != null;
            if (_texture != null)
            {
                _block ??= new MaterialPropertyBlock();
                // Reading the block first keeps any other per-renderer properties already set on
                // it.
                _imageRenderer.GetPropertyBlock(_block);
                _block.SetTexture(BaseMapId, _texture);
                _block.SetTexture(MainTexId, _texture);
                _imageRenderer.SetPropertyBlock(_block);
            }
        }

        /// <summary>
        /// Unlike the image path, a missing sound leaves the current clip playing and leaves
        /// _playedAudio unchanged, so the next frame retries the lookup.
        /// </summary>
        private void UpdateAudio(string audio)
        {
            if (audio == _playedAudio)
            {
                return;
            }

            string local = string.IsNullOrEmpty(audio) ? null : FindLocal(audio);
            if (!string.IsNullOrEmpty(audio) && local == null)
            {
                RequestFromServer(audio);
                return;
            }

            _playedAudio = audio;
            if (_audioSource == null)
            {
                return;
            }

            // Stopping happens for every change, so an empty path simply silences the previous
            // question.
            _audioSource.Stop();
            if (local != null)
            {
                if (QuizMediaLoader.CanLoadAudio(local, out string error))
                {
                    // The requested name goes with the coroutine so a result that arrives late can
                    // be recognised as stale.
                    StartCoroutine(LoadAndPlay(local, audio));
                }
                else
                {
                    Debug.LogWarning("[Activity] quiz: " + error, this);
                }
            }
        }

        private IEnumerator LoadAndPlay(string path, string requested)
        {
            // The local file is fetched as a file URI because UnityWebRequestMultimedia builds the
            // AudioClip from a request.
            string uri = new Uri(path).AbsoluteUri;
            using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(
                       uri, QuizMediaLoader.AudioTypeFor(path)))
            {
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogWarning("[Activity] quiz: звук не загрузился (" + request.error + "): " + path, this);
                    yield break;
                }

                // If the question's sound changed while loading, this result is dropped and the
                // newer load plays instead.
                if (requested != _playedAudio)
                {
                    yield break;
                }

                if (_clip != null)
                {
                    Destroy(_clip);
                }

                _clip = DownloadHandlerAudioClip.GetContent(request);
                _audioSource.clip = _clip;
                // Uses the effects volume from settings, or full volume when no settings service
                // is available.
                _audioSource.volume = SettingsService.CurrentOrNull()?.EffectsVolume ?? 1f;
                _audioSource.Play();
            }
        }

        /// <summary>Гость просит файл у хоста. Авторитета не нужно — отдаётся только файл текущего вопроса.</summary>
        [ServerRpc(RequireOwnership = false)]
        private void ServerRequestMediaRpc(string relative, NetworkConnection caller = null)
        {
            // FishNet fills the trailing connection with the calling client. Only the current
            // question's image or audio path is served, so a client cannot pull arbitrary pack
            // files by name.
            if (caller == null || string.IsNullOrEmpty(relative)
                || (relative != _activity.ImagePath && relative != _activity.AudioPath))
            {
                return;
            }

            // Resolve rejects paths outside the host's pack folder. Files larger than
            // QuizMediaTransfer.MaxBytes (2 MB) are not sent at all.
            string file = QuizMediaLoader.Resolve(_activity.ServerPackFolder, relative);
            if (file == null || !File.Exists(file) || new FileInfo(file).Length > QuizMediaTransfer.MaxBytes)
            {
                Debug.LogWarning("[Activity] quiz: «" + relative + "» не пересылаю (нет файла или больше 2 МБ).", this);
                return;
            }

            byte[] bytes = File.ReadAllBytes(file);
            // Example: 40,000 bytes in 16 KB chunks gives (40000+16383)/16384 = 3 chunks of 16384,
            // 16384 and 7232 bytes, each sent as its own targeted message.
            int total = QuizMediaTransfer.ChunkCount(bytes.Length);
            for (int i = 0; i < total; i++)
            {
                TargetMediaChunk(caller, _activity.PackId, relative,
                    i, total, QuizMediaTransfer.Chunk(bytes, i));
            }
        }

        /// <summary>
        /// Runs only on the client named by the connection argument.
        /// </summary>
        [TargetRpc]
        private void TargetMediaChunk(NetworkConnection connection,
            string packId, string relative, int index, int total, byte[] chunk)
        {
            // The count is bounded by ChunkCount(MaxBytes), i.e. 128, so a bogus total cannot
            // allocate an oversized buffer.
            if (total < 1 || total > QuizMediaTransfer.ChunkCount(QuizMediaTransfer.MaxBytes))
            {
                return;
            }

            string key = packId + "/" + relative;
            // The first chunk that arrives fixes the chunk count for this file.
            if (!_incoming.TryGetValue(key, out QuizMediaTransfer transfer))
            {
                transfer = new QuizMediaTransfer(total);
                _incoming[key] = transfer;
            }

            // Out-of-range and duplicate chunks are ignored. Nothing is written until every slot
            // is filled.
            if (!transfer.Add(index, chunk) || !transfer.IsComplete)
            {
                return;
            }

            // The entry is removed before writing, so a failure below does not leave a finished
            // transfer behind.
            _incoming.Remove(key);
            string target = QuizMediaTransfer.CachePath(CacheRoot, packId, relative);
            if (target == null)
            {
                return;
            }

            // The relative path may contain subfolders, which must exist before the write.
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.WriteAllBytes(target, transfer.Assemble());
            Debug.Log("[Activity] quiz: получен файл «" + relative + "» от хоста.", this);
        }

        /// <summary>
        /// The texture and clip were created at runtime and are released here.
        /// </summary>
        private void OnDestroy()
        {
            if (_texture != null)
            {
                Destroy(_texture);
            }

            if (_clip != null)
            {
                Destroy(_clip);
            }
        }
    }
}
