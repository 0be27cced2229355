/*
 * Shows one "props" content pack on a wall: the pack's caption, its image through the renderer's
 * property block, and a sound that plays when the main camera comes within a radius. Start shows a
 * pack chosen locally. Every Update then runs session sync, which on a server announces the shown
 * pack and on a client switches to the pack the host offers. Show resets all shown state and
 * starts image and sound loads as coroutines, whose callbacks fill in the texture and the clip.
 * Any failure goes through Fail, which stores the error and writes it into the caption.
 */
using System.Collections.Generic;
using System.IO;
using MineRex.Core;
using MineRex.Data;
using TMPro;
using UnityEngine;

namespace MineRex.World
{
    /// <summary>
    /// Стена из пака «props»: картинка с подписью и звук,
    /// играющий, когда камера рядом.
    /// </summary>
    public sealed class PackWall : MonoBehaviour
    {
        private const string NoPackText = "Нет пака «props» — положите его в Mods/props";

        // id показываемого пака (в макете — из пака «props»)
        [Tooltip("Какой пак показать (пусто — пак из Mods, иначе встроенный)")]
        [SerializeField] private string _packId = string.Empty;

        [SerializeField] private Renderer _imageRenderer;
        [SerializeField] private TMP_Text _caption;
        [SerializeField] private AudioSource _audioSource;

        [Tooltip("Звук играет, когда камера подходит ближе, м")]
        [SerializeField, Min(0.5f)] private float _radius = 4f;

        private static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");

        /// <summary>
        /// Created on the first image and then reused, so later images do not allocate a new block.
        /// </summary>
        private MaterialPropertyBlock _block;
        private ContentPack _shownPack;
        /// <summary>
        /// Id of the last pack passed to Show. It is set even when that pack then fails, so a
        /// client does not reload a broken hosted pack every frame.
        /// </summary>
        private string _attemptedId;
        /// <summary>
        /// Session instance the shown pack was last announced to. A new session instance gets one
        /// announcement; the same instance gets no second one.
        /// </summary>
        private PackSessionSync _announcedTo;

        private Texture2D _texture;
        /// <summary>
        /// Camera-near state from the previous frame, so the sound starts only on the far-to-near
        /// transition.
        /// </summary>
        private bool _wasNear;

        public string ShownPackId { get; private set; }
        public bool IsImageShown => _texture != null && _imageRenderer != null && _imageRenderer.enabled;
        public bool HasSound => _audioSource != null && _audioSource.clip != null;
        public string Error { get; private set; }

        private void Start()
        {
            Show(ChooseLocal());
        }

        // Локально — последний «props», пришедший не от хоста; в настройках пак задан явно.
        private ContentPack ChooseLocal()
        {
            List<ContentPack> props = ContentRegistry.GetOrCreate().GetByType("props");

            // With an explicit id, the first pack with exactly that id is returned, or null if
            // none matches, which Show turns into the no-pack message.
            if (!string.IsNullOrEmpty(_packId))
            {
                return props.Find(p => p.Id == _packId);
            }

            ContentPack localProps = null;
            // Each match overwrites the previous one, so the last non-host pack in the registry's
            // order wins. If every pack came from the host, null is returned.
            foreach (ContentPack c in props)
            {
                if (c.Source.Name != "от хоста")
                {
                    localProps = c;
                }
            }

            return localProps;
        }

        // Клиент — «props», присланный сервером; сервер — выданный всем.
        private void SyncWithSession()
        {
            if (!ServiceLocator.TryGet(out PackSessionSync session))
            {
                return;
            }

            if (session.IsServerInitialized)
            {
                // A server with nothing shown yet announces nothing; once a pack is shown, it is
                // announced once per session instance.
                if (_shownPack != null && _announcedTo != session)
                {
                    _announcedTo = session;
                    session.ServerAnnounce(_shownPack);
                }

                return;
            }

            // Comparing against the attempted id rather than the shown one keeps a hosted pack
            // that failed to parse from being retried each frame.
            if (session.TryGetUsablePack("props", out ContentPack hosted)
                && hosted.Id != _attemptedId)
            {
                Show(hosted);
            }
        }

        private void Show(ContentPack pack)
        {
            // Cancels loads still running for the previous pack, so their callbacks cannot put old
            // media on the wall.
            StopAllCoroutines();

            _attemptedId = pack?.Id;
            Error = null;
            ShownPackId = null;
            _shownPack = null;
            if (_imageRenderer != null)
            {
                // The wall stays hidden until the new image arrives; the old texture stays
                // assigned until OnImage replaces it or the object is destroyed.
                _imageRenderer.enabled = false;
            }

            if (_audioSource != null && _audioSource.clip != null)
            {
                _audioSource.Stop();
                Destroy(_audioSource.clip);
                _audioSource.clip = null;
            }

            if (pack == null)
            {
                Fail(NoPackText);
                return;
            }

            List<string> errors = new List<string>();
            PropsPackData data = PropsPackData.Parse(File.ReadAllText(pack.MainFile), errors);
            if (data == null)
            {
                // Parse errors are joined after the pack id; for example, id "p1" with errors "a"
                // and "b" gives "p1: a; b".
                Fail(pack.Id + ": " + string.Join("; ", errors));
                return;
            }

            ShownPackId = pack.Id;
            _shownPack = pack;

            // подпись — всегда
            SetCaption(string.IsNullOrEmpty(data.Caption) ? pack.Manifest.Title : data.Caption);

            // Image and sound load independently. If either fails, Fail replaces the caption with
            // the error, while ShownPackId stays set.
            if (!string.IsNullOrEmpty(data.Image))
            {
                StartCoroutine(PackMediaLoader.LoadImage(
                    PackMediaLoader.Resolve(pack.Folder, data.Image), OnImage));
            }

            // The source check matters here because OnSound uses the audio source without testing
            // it for null.
            if (!string.IsNullOrEmpty(data.Sound) && _audioSource != null)
            {
                StartCoroutine(PackMediaLoader.LoadAudio(
                    PackMediaLoader.Resolve(pack.Folder, data.Sound), OnSound));
            }
        }

        private void OnImage(Texture2D texture, string error)
        {
            if (texture == null)
            {
                Fail(error);
                return;
            }

            // The previous texture is freed before it is replaced, so repeated Show calls do not
            // pile up textures.
            if (_texture != null)
            {
                Destroy(_texture);
            }

            _texture = texture;
            if (_imageRenderer == null)
            {
                return;
            }

            if (_block == null)
            {
                _block = new MaterialPropertyBlock();
            }

            // Reading the block first keeps values already set on it. The texture is written under
            // both property names so it reaches shaders that read either one.
            _imageRenderer.GetPropertyBlock(_block);
            _block.SetTexture(BaseMapId, texture);
            _block.SetTexture(MainTexId, texture);
            _imageRenderer.SetPropertyBlock(_block);
            _imageRenderer.enabled = true;
        }

        private void OnSound(AudioClip clip, string error)
        {
            if (clip == null)
            {
                Fail(error);
                return;
            }

            if (_audioSource.clip != null)
            {
                Destroy(_audioSource.clip);
            }

            _audioSource.clip = clip;
        }

        private void Update()
        {
            SyncWithSession();

            if (!HasSound)
            {
                return;
            }

            Camera cam = Camera.main;
            if (cam == null)
            {
                return;
            }

            // Playback starts on entering the radius and is not restarted while the camera stays
            // near; leaving the radius does not stop it.
            bool near = Vector3.Distance(cam.transform.position, transform.position) < _radius;
            if (near && !_wasNear)
            {
                // Volume is read at each start and defaults to 1 when no settings are available.
                _audioSource.volume = SettingsService.CurrentOrNull()?.EffectsVolume ?? 1f;
                _audioSource.Play();
            }

            _wasNear = near;
        }

        private void Fail(string error)
        {
            Error = error;
            SetCaption(error);
            Debug.LogWarning("[Content] стена: " + error, this);
        }

        private void SetCaption(string text)
        {
            if (_caption != null)
            {
                _caption.text = text;
            }
        }

        private void OnDestroy()
        {
            // The loaded texture and clip belong to this wall and are freed with it.
            if (_texture != null)
            {
                Destroy(_texture);
            }

            if (_audioSource != null && _audioSource.clip != null)
            {
                Destroy(_audioSource.clip);
            }
        }
    }
}
