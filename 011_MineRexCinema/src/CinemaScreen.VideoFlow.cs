/*
 * Sets up the screen, player, sound and label when the component wakes, and tears down downloads
 * and the render texture at the end. CacheComponents creates the render texture the player draws
 * into and can stretch a prepared screen and its frame downward. It records the screen's size for
 * later fitting, routes audio to a 3D AudioSource and subscribes to player events. StyleLabel
 * places the status label and builds a hidden dark plate, which UpdatePlate sizes behind the text.
 * Destroy, client stop and quit all go through CloseSessionDownloads.
 */
using MineRex.Core;
using FishNet.Object;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Video;

namespace MineRex.Cinema
{
    // Подготовка экрана, звука и надписи; закрытие.
    public sealed partial class CinemaScreen
    {
        #region загрузка фильма

        public override void Awake()
        {
            CacheComponents();
        }

        private void CacheComponents()
        {
            _networkObject = GetComponent<NetworkObject>();
            _transfer = GetComponent<FilmTransfer>();
            Transform now = transform.Find(NowPlayingName);
            _nowPlaying = now != null ? now.GetComponent<TMP_Text>() : null;
            // The texture uses the serialized size until FitProjection resizes it to the video.
            _texture = new RenderTexture(_textureWidth, _textureHeight, 0, RenderTextureFormat.ARGB32)
            {
                name = "CinemaScreen"
            };
            _texture.Create();

            if (_screen != null)
            {
                // Extension runs before the frame scale and position are captured, so later
                // fitting works within the extended screen.
                ExtendPreparedScreen();
                _screenFrameScale = _screen.transform.localScale;
                _screenFramePosition = _screen.transform.localPosition;
                // Renderer.material gives this renderer its own material instance. Both the
                // _BaseMap/_MainTex and the _BaseColor/_Color pairs are set, so either property
                // naming shows the video untinted.
                Material material = _screen.material;
                material.SetTexture(BaseMapId, _texture);
                material.SetTexture(MainTexId, _texture);
                material.SetColor(BaseColorId, Color.white);
                material.SetColor(ColorId, Color.white);
            }

            if (_video != null)
            {
                // The player starts only when asked, and looping is off, so reaching the end
                // raises loopPointReached.
                _video.playOnAwake = false;
                _video.isLooping = false;
                _video.renderMode = VideoRenderMode.RenderTexture;
                _video.targetTexture = _texture;

                // Audio track 0 goes to the AudioSource, so the spatial blend and volume set in
                // Update apply to it.
                _video.audioOutputMode = VideoAudioOutputMode.AudioSource;
                _video.controlledAudioTrackCount = 1;
                _video.EnableAudioTrack(0, true);
                if (_audio != null)
                {
                    _video.SetTargetAudioSource(0, _audio);
                    _audio.playOnAwake = false;
                    _audio.spatialBlend = 1f;   // звук от полотна экрана, чем дальше — тем тише
                    _audio.dopplerLevel = 0f;
                    _audio.spread = ScreenSpread;
                    _audio.rolloffMode = AudioRolloffMode.Linear;
                    // Linear falloff from full volume at 4 m to silence at HearDistance, which is
                    // 25 m without config.
                    _audio.minDistance = 4f;
                    _audio.maxDistance = _config != null ? _config.HearDistance : 25f;
                    _audio.volume = _config != null ? _config.Volume : 0.8f;
                }

                _video.waitForFirstFrame = true;
                _video.skipOnDrop = true;
                // These handlers are removed again in OnDestroy.
                _video.prepareCompleted += OnPrepared;
                _video.loopPointReached += OnReachedEnd;
                _video.errorReceived += OnError;
            }

            StyleLabel();
            // The ambilight is added once per screen and given the screen renderer.
            gameObject.AddComponent<CinemaAmbilight>().Init(this, _screen);
        }

        private void ExtendPreparedScreen()
        {
            // Only a screen named PreparedVideoScreen is extended, and only when a config exists.
            if (_screen.name != "PreparedVideoScreen" || _config == null) return;
            float extension = _config.ScreenBottomExtension;
            if (extension <= 0f) return;
            Transform transform = _screen.transform;
            Vector3 scale = transform.localScale;
            // Dividing by the parent's world Y scale makes the world growth equal the extension.
            // With an extension of 0.5 and a parent scale of 2, local Y grows by 0.25. Max
            // prevents division by zero.
            float parentY = Mathf.Max(0.001f, transform.parent.lossyScale.y);
            scale.y += extension / parentY;
            transform.localScale = scale;
            // Moving down by half the extension keeps the top edge in place.
            transform.position -= Vector3.up * (extension * 0.5f);

            foreach (MeshRenderer mesh in transform.parent.GetComponentsInChildren<MeshRenderer>())
            {
                if (!mesh.enabled) continue;
                // Only enabled meshes whose names start with ScreenFrame or Screen_Masking are
                // changed.
                if (!mesh.name.StartsWith("ScreenFrame", StringComparison.Ordinal)
                    && !mesh.name.StartsWith("Screen_Masking", StringComparison.Ordinal)) continue;
                // A frame mesh is swapped for the config's extended mesh when one exists;
                // otherwise it is stretched like the masking.
                if (mesh.name.StartsWith("ScreenFrame", StringComparison.Ordinal) && _config.ExtendedScreenFrame != null)
                {
                    mesh.GetComponent<MeshFilter>().sharedMesh = _config.ExtendedScreenFrame;
                }
                else
                {
                    float height = mesh.bounds.size.y;
                    if (height <= 0.001f) continue;
                    float top = mesh.bounds.max.y;
                    Vector3 source = mesh.transform.localScale;
                    // The scale factor is the new height over the old one, so a 2-unit mesh
                    // extended by 0.5 scales by 1.25.
                    source.y *= (height + extension) / height;
                    mesh.transform.localScale = source;
                    // Верх остаётся на месте, растёт низ.
                    mesh.transform.position += Vector3.up * (top - mesh.bounds.max.y);
                }
            }
        }

        private void StyleLabel()
        {
            if (_label == null) return;
            if (_screen != null)
            {
                // The label moves to the screen's parent, keeping its world position. It is then
                // placed 0.04 units against the screen's forward axis from the screen centre and
                // forced visible.
                _label.transform.SetParent(_screen.transform.parent, true);
                _label.transform.rotation = _screen.transform.rotation;
                _label.transform.position = _screen.bounds.center - _screen.transform.forward * 0.04f;
                _label.gameObject.SetActive(true);
                _label.enabled = true;
                _label.GetComponent<Renderer>().enabled = true;
            }
            _label.fontSize = LabelFontSize;
            _label.enableAutoSizing = false;
            _label.fontStyle = FontStyles.Bold;
            _label.alignment = TextAlignmentOptions.Center;
            _label.textWrappingMode = TextWrappingModes.Normal;
            _label.color = Color.white;

            RectTransform rect = _label.rectTransform;
            // The width is capped at 8.4 and the height set to 3.
            rect.sizeDelta = new Vector2(Mathf.Min(rect.sizeDelta.x, 8.4f), 3f);
            // Without a screen, both stored positions stay at the current one.
            _labelBottom = _labelCenter = _label.transform.localPosition;

            if (_screen != null && _label.transform.parent != null)
            {
                Transform parent = _label.transform.parent;
                Bounds bounds = _screen.bounds;
                Vector3 bottomCenter = parent.InverseTransformPoint(
                    new Vector3(bounds.center.x, bounds.min.y, bounds.center.z));
                Vector3 center = parent.InverseTransformPoint(bounds.center);
                Vector3 label = _label.transform.localPosition;
                // _labelBottom sits 0.9 above the screen's bottom edge in parent space, and
                // _labelCenter at the centre height is used for the splash.
                _labelBottom = new Vector3(
                    label.x,
                    bottomCenter.y + 0.9f,
                    label.z);
                _labelCenter = new Vector3(label.x, center.y, label.z);
                _label.transform.localPosition = _labelBottom;
            }

            // Shader fallback chain. With no shader found, or no parent, no plate is made and
            // UpdatePlate does nothing.
            Shader shader = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Unlit/Color") ?? Shader.Find("Sprites/Default");
            if (shader == null || _label.transform.parent == null) return;

            // Тёмная подложка под текстом.
            GameObject plate = GameObject.CreatePrimitive(PrimitiveType.Quad);
            plate.name = "LabelPlate";
            // The collider is removed, leaving only a visual quad.
            UnityEngine.Object.Destroy(plate.GetComponent<Collider>());
            plate.transform.SetParent(_label.transform.parent, false);
            Renderer renderer = plate.GetComponent<Renderer>();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            Material material = new Material(shader);
            Color ink = new Color(0.03f, 0.03f, 0.05f, 1f);
            // The colour is set only on properties the chosen shader has.
            if (material.HasProperty(BaseColorId)) material.SetColor(BaseColorId, ink);
            if (material.HasProperty(ColorId)) material.SetColor(ColorId, ink);
            renderer.sharedMaterial = material;
            _plate = plate.transform;
            // The plate starts hidden; UpdatePlate shows it for non-empty text.
            _plate.gameObject.SetActive(false);
        }

        /// <summary>Тёмный лист читаем и на грязном экране, и на белом полотне в паузе.</summary>
        private void UpdatePlate(string text)
        {
            // The plate is recomputed only when the text changes; SetSplash clears _plateText to
            // force it.
            if (_plate == null || _label == null || text == _plateText) return;
            _plateText = text;
            if (string.IsNullOrEmpty(text))
            {
                _plate.gameObject.SetActive(false);
                return;
            }
            // Forces TMP to rebuild now, so textBounds matches the new text.
            _label.ForceMeshUpdate();
            Bounds b = _label.textBounds;
            Vector3 centerWorld = _label.transform.TransformPoint(b.center);
            Vector3 local = _plate.parent.InverseTransformPoint(centerWorld);
            float z = _label.transform.localPosition.z;
            // The plate is centred on the text and offset 0.01 along local z from the label.
            _plate.localPosition = new Vector3(local.x, local.y, z + 0.01f);
            // Padding of 0.36 in width and PlateBorder in height is added to the text size.
            _plate.localScale = new Vector3(b.size.x + 0.36f, b.size.y + PlateBorder, 1f);
            _plate.gameObject.SetActive(true);
        }

        private void OnDestroy()
        {
            // Downloads close first. Then conversion is cancelled, player events are removed, and
            // the render texture is released and destroyed.
            CloseSessionDownloads();
            _converter?.Cancel();
            if (_video != null)
            {
                _video.prepareCompleted -= OnPrepared;
                _video.errorReceived -= OnError;
                _video.loopPointReached -= OnReachedEnd;
            }
            if (_texture != null)
            {
                _texture.Release();
                UnityEngine.Object.Destroy(_texture);
            }
        }

        public override void OnStopClient()
        {
            // The player is stopped before the session folder is handed to cleanup.
            if (_video != null) _video.Stop();
            CloseSessionDownloads();
            base.OnStopClient();
        }

        private void CloseSessionDownloads()
        {
            // Cancels any fetch and stops the player before the folder is handed off.
            _youtube?.Cancel();
            if (_video != null) _video.Stop();
            if (_sessionDownloads is null) return;
            // Cleanup runs after the fetch's completion task. Nulling the field makes later calls
            // only cancel and stop.
            _sessionCleanup = _sessionDownloads.CloseAfter(_youtube?.Completion);
            _sessionDownloads = null;
        }

        private void OnApplicationQuit()
        {
            CloseSessionDownloads();
            // Waits at most 5000 ms. _sessionCleanup starts as a completed task, so with no
            // session the wait returns at once.
            _sessionCleanup.Wait(5000);
        }
        #endregion
    }
}
